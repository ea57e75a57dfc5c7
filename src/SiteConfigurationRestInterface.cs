/*
 * Fetches the site configuration from a REST endpoint as a raw JSON string. Before the call it
 * works out whether the device counts as being in China and compares that with the stored
 * detection flag. Only when they differ does it add an antivirus query parameter to the URL.
 * Headers carry a build-specific API key and the caller's JWT, and query parameters carry the
 * client version, sub-client type and service tag. After a successful response, a detected change
 * is saved so that the next call sends no extra parameter.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    [SupportedOSPlatform("windows")]
    public class SiteConfigurationRestInterface : ISiteConfigurationRestInterface
    {
        /// <summary>
        /// Resolved through the plugin resolver on every access; the as cast yields null if the
        /// resolved plugin is not an ICentralDataStore.
        /// </summary>
        public ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;
        private readonly IAgent _agent;
        private readonly ISiteConfigurationUrlRegistry _urlRegistry;
        private readonly IPluginResolver _pluginResolver;
        private readonly ISiteConfigurationKeyProvider _keyProvider;
        private readonly IRestClient _restClient;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(SiteConfigurationRestInterface));

        public SiteConfigurationRestInterface(IAgent agent, IPluginResolver pluginResolver,
                                              ISiteConfigurationUrlRegistry urlRegistry, ISiteConfigurationKeyProvider keyProvider,
                                              IRestClient restClient)
        {
            _agent = agent;
            _urlRegistry = urlRegistry;
            _pluginResolver = pluginResolver;
            _keyProvider = keyProvider;
            _restClient = restClient;
        }

        /// <summary>
        /// API to get the site configuration response.
        /// </summary>
        /// <param name="jwt">The JWT required to call Insights APIs.</param>
        /// <returns>site configuration response as json formatted string.</returns>
        public string GetSiteConfigurationResponse(string jwt)
        {
            string siteConfigurationResponse = null;
            try
            {
                _logger.Info("Attempting to invoke SiteConfiguration API.");

                if (string.IsNullOrEmpty(jwt))
                {
                    _logger.Error("JWT cannot be empty.");
                    // An empty JWT returns null without touching the data store or the network.
                    return siteConfigurationResponse;
                }


                var appsetting = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.ChinaCountryDetectionFlag).GetAsyncResult();
                var isChinaCountry = IsChinaCountry();
                // This compares a bool? with a bool, so a stored value that converts to null
                // counts as a change whichever way the device is detected.
                var isChangeInChinaFlagDetected = appsetting.ToNullableBool() != isChinaCountry;
                var siteConfigurationUrl = GetSiteConfigurationUrl(isChangeInChinaFlagDetected, isChinaCountry);

                _logger.Info(">>SiteConfiguration | REST.");
                var httpRequestHeaders = GetSiteConfigurationHeaders(jwt);
                // installDetails is dereferenced below without a null check; a null result throws,
                // and the catch leaves the return value null.
                var installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // The service tag may be null here and is passed on as the DeviceID value;
                // GetSiteConfigurationUrl reads it again separately for the URL.
                var serviceTag = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ServiceTag;
                var subClientType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();
                
                Dictionary <string, string> queryParameters = new Dictionary<string, string>()
                {
                    { "ClientVersion", installDetails.Version},
                    { "SubClientType", subClientType.ToString()},
                    { "DeviceID", serviceTag },
                };

                siteConfigurationResponse = _restClient.GetResponseString(siteConfigurationUrl, httpRequestHeaders, queryParameters, out string errorMessage, out HttpStatusCode responseStatusCode);

                _logger.Info("<<SiteConfiguration | REST.");

                // A non-empty error message rejects the call even when a body came back, and the
                // China flags are then left unsaved.
                if (string.IsNullOrEmpty(siteConfigurationResponse) || !string.IsNullOrEmpty(errorMessage))
                {

                    _logger.Error($"Error occurred in while fetching Site Configuration | Error : {errorMessage}");
                    return null;

                }
                // Saved only after a successful fetch, so a failed call keeps the change detected
                // and the parameter is sent again next time. If a save throws, the catch logs it
                // but the response already received is still returned.
                if (isChangeInChinaFlagDetected)
                {
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.ChinaCountry, isChinaCountry.ToString()).GetAsyncResult();
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.ChinaCountryDetectionFlag, isChinaCountry.ToString()).GetAsyncResult();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred in while fetching Site Configuration | Error : {ex.Message}");
            }

            return siteConfigurationResponse;
        }


        private string GetSiteConfigurationUrl(bool isCountryChangeDetected, bool isDeviceChinaCountry)
        {

            string serviceTag = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult().ServiceTag;
            // Example: base URL U and service tag ABC give U?serviceTag=ABC. After a detected
            // change on a device found to be in China, this becomes
            // U?serviceTag=ABC&isAntivirusScanEnabledForCountry=N.
            string url = _urlRegistry.SiteConfigUrl + "?"
                            + "serviceTag=" + serviceTag;

            string chinaAntivirusCountryDetectionQueryString = string.Empty;
            if (isCountryChangeDetected)
            {
                // The value is inverted: N for a device detected as China, Y otherwise.
                string isChinaCountryAntivirus = isDeviceChinaCountry ? "N" : "Y";
                chinaAntivirusCountryDetectionQueryString = "&isAntivirusScanEnabledForCountry=" + isChinaCountryAntivirus;
            }

            return (url + chinaAntivirusCountryDetectionQueryString).Trim();
        }

        /// <summary>
        /// The key provider chooses the API key from the installed build, and the JWT is sent as a
        /// Bearer token.
        /// </summary>
        private Dictionary<string, string> GetSiteConfigurationHeaders(string jwt)
        {
            var httpHeaders = new Dictionary<string, string>();
            var build = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult().Build;
            var apikey = _keyProvider.GetSatdGatewayApiKey(build);

            httpHeaders.Add("apikey", apikey);
            httpHeaders.Add("Authorization", "Bearer " + jwt);

            return httpHeaders;
        }

        /// <summary>
        /// Function to check if device country is china as per site config API specification
        /// </summary>
        /// <returns></returns>
        private bool IsChinaCountry()
        {
            var isChinaCountry = false;
            try
            {
                string countryCode = string.Empty;

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection objMgmtOS = searcher.Get())
                {
                    if (objMgmtOS.Count > 0)
                    {
                        // CountryCode may carry extra values after '|'; only the first part is
                        // compared. A null CountryCode leaves countryCode null, which matches no
                        // code, so the time zone checks still decide.
                        using ManagementBaseObject operatingSystem = objMgmtOS?.Cast<ManagementBaseObject>()?.First();
                        countryCode = ((string)operatingSystem["CountryCode"])?.Split('|')[0];
                    }
                    else
                    {
                        _logger.Error("objMgmtOS details are empty while getting isChinaCountry");
                    }
                }
                // Any one of the three checks is enough, so a device with a different country code
                // but a China time zone still counts.
                if (string.Equals(countryCode, "86") ||
                    TimeZoneInfo.Local.StandardName.Equals("China Standard Time") ||
                    TimeZoneInfo.Local.StandardName.Equals("中国标准时间"))
                {
                    isChinaCountry = true;
                }

                return isChinaCountry;
            }
            catch (Exception ex)
            {
                _logger.Error("Error occurred while checking for china country : " + ex.Message);
                return isChinaCountry;
            }
        }

    }
}
