// Replaces the client's Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args: the data of the plug-in's own events.
namespace Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args
{
    /// <summary>
    /// Data of the SiteConfigurationSaved event.
    /// </summary>
    public class SiteConfigurationChangedEventArgs
    {
        /// <summary>
        /// The configuration stored before the sync.
        /// </summary>
        public SiteConfigurationInfo OldConfiguration { get; set; }

        /// <summary>
        /// The configuration stored by the sync.
        /// </summary>
        public SiteConfigurationInfo NewConfiguration { get; set; }
    }

    /// <summary>
    /// Data of the SiteConfigurationError event.
    /// </summary>
    public class SiteConfigurationErrorEventArgs
    {
        /// <summary>
        /// What failed.
        /// </summary>
        public SiteConfigurationErrorCodes SiteConfigurationErrorCode { get; set; }
    }
}
