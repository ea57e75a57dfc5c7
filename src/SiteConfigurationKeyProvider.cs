/*
 * Combines the inherited EApiKeyProvider behaviour with the ISiteConfigurationKeyProvider
 * interface.
 */
using Torritix.SupportAssist.Client.WebServiceInfrastructure;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    public class SiteConfigurationKeyProvider : EApiKeyProvider, ISiteConfigurationKeyProvider
    {
    }
}
