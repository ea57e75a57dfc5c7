// Replaces the client's Torritix.SupportAssist.Client.DomainModel.Registration.Args: the data of the registration events.
namespace Torritix.SupportAssist.Client.DomainModel.Registration.Args
{
    /// <summary>
    /// Data of the RegistrationStatusChanged event.
    /// </summary>
    public class RegistrationStatusChangeInfoEventArgs
    {
        /// <summary>
        /// Whether the registration succeeded.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Whether the device registered as an anonymous or unconfigured asset.
        /// </summary>
        public bool IsAnonymous { get; set; }
    }
}
