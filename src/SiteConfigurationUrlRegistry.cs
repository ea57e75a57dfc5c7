/*
 * Holds a site configuration URL, set once in the constructor, and exposes it read-only through
 * ISiteConfigurationUrlRegistry.
 */
namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    public class SiteConfigurationUrlRegistry : ISiteConfigurationUrlRegistry
    {
        public string SiteConfigUrl { get; }

        public SiteConfigurationUrlRegistry(string siteConfigUrl)
        {
            // Stored as given, with no null or format check.
            this.SiteConfigUrl = siteConfigUrl;

        }
    }
}
