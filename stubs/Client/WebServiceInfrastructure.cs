// Replaces the client's Torritix.SupportAssist.Client.WebServiceInfrastructure. EApiKeyProvider is a stand-in:
// it holds no keys and hands out string.Empty.
namespace Torritix.SupportAssist.Client.WebServiceInfrastructure
{
    /// <summary>
    /// Stand-in: holds no keys and hands out string.Empty.
    /// </summary>
    public class EApiKeyProvider
    {
        /// <summary>
        /// Returns string.Empty.
        /// </summary>
        public string GetAccessProviderKey()
        {
            return string.Empty;
        }

        /// <summary>
        /// Returns string.Empty.
        /// </summary>
        public string GetSatdGatewayApiKey(string build)
        {
            return string.Empty;
        }
    }
}
