using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    /// <summary>
    /// Settings service for the site configuration. It downloads the configuration, checks it and
    /// stores it in the central data store, and it can rebuild a SiteConfigurationInfo from what is
    /// stored. The last copy rebuilt with every section is held as serialized JSON in a SecureString.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SiteConfigurationService : ISiteConfigurationService
    {
        /// <summary>
        /// Holds the JSON of the last SiteConfigurationInfo built from the database with every
        /// section. Null means there is nothing cached. A successful sync sets it back to null, so
        /// the next read rebuilds it from the store.
        /// </summary>
        SecureString _siteConfigurationCache = null;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(SiteConfigurationService));
        /// <summary>
        /// Used both to resolve internal plugins through _pluginResolver and as the source for
        /// SiteConfigurationError events raised by RaiseSiteConfigurationError.
        /// </summary>
        private readonly IAgent _agent;
        private readonly IPluginResolver _pluginResolver;

        /// <summary>
        /// Supplies the URL whose domain is checked at the start of every sync. The download itself
        /// goes through _siteConfigurationRestInterface.
        /// </summary>
        private readonly ISiteConfigurationUrlRegistry _urlRegistry;

        private readonly ICertificateUtility _certificateUtility;

        /// <summary>
        /// Performs the download: given the access token it returns the raw response text, which
        /// this class then parses and checksum-checks itself.
        /// </summary>
        private readonly ISiteConfigurationRestInterface _siteConfigurationRestInterface;
        /// <summary>
        /// Turns a downloaded SiteConfigurationInfo into the list of ScheduleScan records that
        /// SaveScheduleScanDetails compares against the stored list and saves.
        /// </summary>
        private readonly IScheduleScanSiteConfigurationHelper _scheduleScanSiteConfigurationHelper;
        /// <summary>
        /// Used twice in every sync that gets past the token check: once to install a certificate
        /// before the download, and once to validate the checksum of the raw response.
        /// </summary>
        private readonly IChecksumValidationHelper _checksumValidationHelper;

        /// <summary>
        /// MyAccountPlugin
        /// </summary>
        private IMyAccount MyAccount
        {
            get
            {
                // The plugin is resolved again on every access rather than held in a field. The as
                // cast gives null when the resolved object does not implement IMyAccount, and a
                // call through it would then throw.
                return _pluginResolver.GetInternalPlugin(_agent, typeof(IMyAccount)) as IMyAccount;
            }
        }

        /// <summary>
        /// Registration Plugin
        /// </summary>
        private IRegistrationManager Registration
        {
            get
            {
                // Used only by TriggerVersionUpdate, to start a version update when the stored
                // host name token no longer matches.
                return _pluginResolver.GetInternalPlugin(_agent, typeof(IRegistrationManager)) as IRegistrationManager;
            }
        }

        /// <summary>
        /// Central Data store
        /// </summary>
        private ICentralDataStore CentralDataStore
        {
            get
            {
                // Every data store read and write in this class goes through this getter, so each
                // call resolves the plugin again through _pluginResolver.
                return _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        /// <summary>
        /// Constuctor to Instantiate the <see cref="SiteConfigurationService"/>
        /// </summary>
        /// <param name="agent">instance of agent</param>
        /// <param name="pluginResolver"><see cref="IPluginResolver"/> object.</param>
        /// <param name="urlRegistry">instance of ISiteConfigurationUrlRegistry</param>
        /// <param name="certificateUtility">instance of ICertificateUtility</param>
        /// <param name="siteConfigurationRestInterface">instance of ISiteConfigurationRestInterface</param>
        /// <param name="scheduleScanSiteConfigurationHelper">instance of IScheduleScanSiteConfigurationHelper</param>
        /// <param name="checksumValidationHelper">instance of IChecksumValidationHelper</param>
        public SiteConfigurationService(IAgent agent, IPluginResolver pluginResolver, ISiteConfigurationUrlRegistry urlRegistry, ICertificateUtility certificateUtility, ISiteConfigurationRestInterface siteConfigurationRestInterface, IScheduleScanSiteConfigurationHelper scheduleScanSiteConfigurationHelper, IChecksumValidationHelper checksumValidationHelper)
        {
            // Dependencies are stored exactly as given. None is checked for null, so a missing
            // dependency surfaces as an exception only when it is first used.
            _agent = agent;
            _pluginResolver = pluginResolver;
            _urlRegistry = urlRegistry;
            _certificateUtility = certificateUtility;
            _siteConfigurationRestInterface = siteConfigurationRestInterface;
            _scheduleScanSiteConfigurationHelper = scheduleScanSiteConfigurationHelper;
            _checksumValidationHelper = checksumValidationHelper;
        }

        /// <summary>
        /// Checks if any site configuration data is available
        /// </summary>
        /// <returns>If any site configuration data is available.</returns>
        public bool IsSavedConfigurationAvailable()
        {
            // Only the LastUpdated setting is checked, and this class writes it only at the end of
            // a successful SyncSiteConfiguration. Data left by a sync that failed while saving
            // therefore reads as unavailable, unless an earlier sync had already succeeded.
            // GetAsyncResult blocks until the store answers.
            bool result = !string.IsNullOrEmpty(CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.LastUpdated).GetAsyncResult());
            _logger.Info($"Is Site Configuration Available : {result}");
            return result;
        }

        /// <summary>
        /// Gets the SiteConfigurationInfo object from the downloaded json string.
        /// </summary>
        /// <param name="options">Options for site configuration.</param>
        /// <returns>SiteConfigurationInfo</returns>
        public SiteConfigurationInfo GetSiteConfiguration(ESiteConfigQueryOptions options = ESiteConfigQueryOptions.All)
        {
            // First, check config is there in cache
            SiteConfigurationInfo siteConfiguration = GetConfigurationFromCache();
            // A cached copy, which holds every section, is returned whatever the options are.
            if (siteConfiguration != null)
            {
                return siteConfiguration;
            }

            // This is the same LastUpdated test as IsSavedConfigurationAvailable. With no
            // successful sync recorded, the method returns null instead of an object whose
            // sections are empty.
            if (string.IsNullOrEmpty(CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.LastUpdated).GetAsyncResult()))
            {
                _logger.Warning("Site Configuration is not available in DB.");
                return null;
            }

            // Build SiteConfigurationInfo from the data available in DB.
            SiteConfigurationInfo result = new SiteConfigurationInfo();

            //Update IsActive flag
            PopulateIsActiveFlag(options, result);

            // Each Populate call fills its own section only when options is All or names that
            // section. For example, options Preferences yields an object whose Preferences is set
            // while every other section stays null.
            PopulatePreferences(options, result);

            // The scan schedule section is assembled from several preference keys plus the stored
            // ScheduleScan list, so it costs the most reads of any section.
            PopulateScheduleScanInfo(options, result);

            PopulateSoftwareOptimizationInfo(options, result);

            // The user interaction section reads back the Suppress values that
            // SavePreferenceSettings stored under the Display keys.
            PopulateUserInteractionInfo(options, result);

            PopulatePcMonitoringInfo(options, result);

            // RemoteActions is rebuilt from the two preference keys written by
            // SavePreferenceSettings, not from the ScheduleDriverInstall site configuration
            // settings that are written alongside them.
            PopulateRemoteActionsInfo(options, result);

            // Data sanitization is read from site configuration settings, not preferences, because
            // SaveDataSanitizationDetails writes it there.
            PopulateDataSanitizationInfo(options, result);

            // Only a copy with every section is cached, so a later call with
            // ESiteConfigQueryOptions.All never gets a partial copy.
            if (options == ESiteConfigQueryOptions.All)
            {
                UpdateCache(result);
            }

            return result;
        }

        /// <summary>
        /// Sync site configuration.
        /// </summary>
        /// <returns>True if sync is successful.</returns>
        public bool SyncSiteConfiguration()
        {
            // The checks run in a fixed order: domain, then service tag, then token. Each failure
            // raises its own error code and returns false before any certificate install or
            // download.
            string siteConfigUrl = _urlRegistry.SiteConfigUrl;
            if (!_certificateUtility.ValidateDomain(siteConfigUrl))
            {
                _logger.Error("Invalid Domain. Could not sync site configuration.");
                RaiseSiteConfigurationError(SiteConfigurationErrorCodes.InvalidDomain);
                return false;
            }
            // Device details come from the store, not from the server, so a sync cannot go past
            // this point until they have been saved there with a service tag.
            DeviceDetails deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();
            // Missing device details count as a missing service tag.
            if (string.IsNullOrEmpty(deviceDetails?.ServiceTag))
            {
                _logger.Error("ServiceTag not available. Could not sync site configuration.");
                RaiseSiteConfigurationError(SiteConfigurationErrorCodes.ServiceTagNotAvailable);
                return false;
            }

            // The token is fetched through the MyAccount plugin, blocking until it arrives, and is
            // passed unchanged to the download call.
            string jwt = MyAccount.GetAccessTokenAsync().GetAsyncResult();
            if (string.IsNullOrEmpty(jwt))
            {
                _logger.Error("Failed to fetch JWT. Could not sync site configuration.");
                RaiseSiteConfigurationError(SiteConfigurationErrorCodes.JwtNotAvailable);
                return false;
            }

            //Make sure certificate is installed
            if (!_checksumValidationHelper.InstallCertificate())
            {
                // A failed certificate install is reported through the error event but does not
                // stop the sync; the download still runs.
                RaiseSiteConfigurationError(SiteConfigurationErrorCodes.FailedToInstallCertificate);
            }

            // This calls the private overload. That overload has already raised an error event on
            // each of its failure paths, so only a log line is added here.
            SiteConfigurationInfo siteConfiguration = GetSiteConfiguration(jwt);
            if (siteConfiguration == null)
            {
                _logger.Error("Failed to fetch site-configuration.");
                return false;
            }

            _logger.Info("Site Configuration has been fetched successfully.");
            _logger.Info("Saving Site Configuration to db.");

            // SaveSiteConfigurationDetails also returns true for a deactivated device, even though
            // it saves only the Active flag in that case. The steps below therefore run for
            // deactivated devices as well.
            if (SaveSiteConfigurationDetails(siteConfiguration))
            {
                // This runs before the timestamp is written and has no exception handling of its
                // own. An exception from it propagates out of SyncSiteConfiguration, and
                // LastUpdated and the cache are left unchanged.
                TriggerVersionUpdate();
                long timestamp = DateTime.Now.ToUnixTimeStamp();
                _logger.Info($"Site configuration details saved successfully at {timestamp}.");
                // The cache is set to null right after the timestamp is written, so the next
                // GetSiteConfiguration rebuilds from the database.
                CentralDataStore.SaveSiteConfigSettingValueAsync(ESiteConfigSettings.LastUpdated, timestamp.ToString()).GetAsyncResult();
                _logger.Debug("Clearing Cache.");
                // After this, the next GetSiteConfiguration call misses the cache and rebuilds
                // from the values just saved.
                _siteConfigurationCache = null;
                return true;
            }

            // This is reached only when saving threw inside SaveSiteConfigurationDetails. No error
            // event is raised for this case.
            _logger.Error("Failed to save site configuration details.");
            return false;
        }

        /// <summary>
        /// Gets the SiteConfigurationInfo object.
        /// </summary>
        /// <param name="jwt">Access token.</param>
        /// <returns>SiteConfigurationInfo</returns>
        private SiteConfigurationInfo GetSiteConfiguration(string jwt)
        {
            // The result stays null on every failure path, so the caller needs only a null check.
            SiteConfigurationInfo siteConfiguration = null;
            try
            {
                _logger.Info(">> GetsiteConfiguration");
                string response = _siteConfigurationRestInterface.GetSiteConfigurationResponse(jwt);
                // An empty or null response is reported as EmptyServerResponse. Exceptions thrown
                // by the REST call itself land in the catch below as Unknown.
                if (string.IsNullOrEmpty(response))
                {
                    _logger.Error("No data returned by SiteConfiguration API call.");
                    RaiseSiteConfigurationError(SiteConfigurationErrorCodes.EmptyServerResponse);
                    return siteConfiguration;
                }

                _logger.Debug("Parsing site configuration response and validating checksum.");
                // The whole response envelope is parsed here. The configuration is its
                // Configuration member, which is taken only after the checksum passes.
                SiteConfigurationResponse dataObject = JsonSerializer.Deserialize<SiteConfigurationResponse>(response);
                // The helper receives both the raw response text and the parsed object. A false
                // result discards the whole response and the method returns null.
                if (!_checksumValidationHelper.ValidateChecksum(response, dataObject))
                {
                    RaiseSiteConfigurationError(SiteConfigurationErrorCodes.ChecksumValidationFailed);
                    return siteConfiguration;
                }
                siteConfiguration = dataObject.Configuration;
            }
            catch (Exception ex)
            {
                // This also covers malformed JSON from the deserializer. Only the exception
                // message is logged, and the event code is Unknown.
                _logger.Error("Exception in GetSiteConfiguration: " + ex.Message);
                RaiseSiteConfigurationError(SiteConfigurationErrorCodes.Unknown);
            }
            return siteConfiguration;
        }

        /// <summary>
        /// Update or remove the site configuration values in central data store.
        /// </summary>
        /// <param name="siteConfiguration">SiteConfiguration object.</param>
        /// <returns>True on success.</returns>
        private bool SaveSiteConfigurationDetails(SiteConfigurationInfo siteConfiguration)
        {
            try
            {
                _logger.Info("Store Site Configuration details in Database >>");
                // For a deactivated device (Active false) the method stops here and still returns
                // true, so no other section is saved. Active null or true goes on to the full
                // save.
                if (!CheckAndHandleDeviceActiveStatus(siteConfiguration))
                {
                    return true;
                }
                // An exception in any save below leaves the earlier writes in place, skips the
                // later ones and makes the method return false.
                SavePreferenceSettings(siteConfiguration);
                SaveCustomCatalogDetails(siteConfiguration);
                SaveScheduleDriverInstallTimeRange(siteConfiguration);
                SaveScheduleScanDetails(siteConfiguration);
                // Elevation and sanitization receive sub-objects that may be null. Each of those
                // two methods handles null by logging a warning and returning without writing.
                SaveElevatedDetails(siteConfiguration.PCMonitoring);
                SaveDataSanitizationDetails(siteConfiguration.DataSanitizationInfo);
                _logger.Info("Saved Site Configuration details in database << ");
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in Saving Site Configuration details in database " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Save the elevated mode status.
        /// </summary>
        /// <param name="pcMonitoring">PCMonitoring object.</param>
        private void SaveElevatedDetails(PCMonitoringInfo pcMonitoring)
        {
            _logger.Info("Saving Elevated Details.");
            if (pcMonitoring == null)
            {
                _logger.Warning("No PC Monitoring info received in Site-Configuration.");
                return;
            }
            bool isElevated = pcMonitoring.IsElevated;
            _logger.Debug($"Privileged : {isElevated}");
            // Elevation is kept on the warranty record, so when there is no warranty record
            // nothing is written.
            WarrantyDetails warrantyDetails = CentralDataStore.GetWarrantyAsync().GetAsyncResult();
            if (warrantyDetails == null)
            {
                _logger.Info("Warranty Details Not Available");
                return;
            }
            // The warranty record is written only when the flag changes. Example: stored false and
            // received true, so the record is saved with true; stored true and received true, so
            // there is no write.
            if (warrantyDetails.IsElevated != isElevated)
            {
                warrantyDetails.IsElevated = isElevated;
                CentralDataStore.SaveWarrantyAsync(warrantyDetails, true).GetAsyncResult();
            }
        }

        /// <summary>
        /// Updates the scan schedules and driver install settings in DB.
        /// </summary>
        /// <param name="siteConfiguration">SiteConfigurationInfo</param>
        private void SaveScheduleScanDetails(SiteConfigurationInfo siteConfiguration)
        {
            // The list is built outside the try, so an exception here skips the log line below but
            // still reaches the catch in SaveSiteConfigurationDetails.
            var scheduleScans = _scheduleScanSiteConfigurationHelper.GetScheduledScans(siteConfiguration);
            try
            {
                // A missing stored list counts as empty. A first sync that fetches any schedules
                // therefore always saves, because the counts differ.
                var savedSchedules = CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult() ?? new();
                //to check if fetched schedules has any difference with existing schedules
                if ((savedSchedules.Any(currentItem => scheduleScans.Any(x =>
                {
                    return x.ScanName == currentItem.ScanName &&
                      x.ToString() != currentItem.ToString();
                }))) ||
                    (savedSchedules.Count != scheduleScans.Count))
                {
                    //Refreshing the modified time
                    foreach (ScheduleScan scheduleScan in scheduleScans)
                    {
                        // Every fetched schedule is stamped, unchanged ones included, because the
                        // whole list is written at once.
                        scheduleScan.ModifiedTime = DateTime.Now.ToUnixTimeStamp();
                    }
                    CentralDataStore.SaveScheduleScanDetailsAsync(scheduleScans).GetAsyncResult();
                }
            } catch (Exception ex)
            {
                _logger.Error("Exception in Update ScheduleScan settings in db : " + ex.Message);
                // The exception is rethrown after logging so that SaveSiteConfigurationDetails
                // reports the save as failed.
                throw;
            }
        }

        /// <summary>
        /// Saves the schedule driver install time range.
        /// </summary>
        /// <param name="siteConfiguration">Instance of SiteConfigurationInfo</param>
        private void SaveScheduleDriverInstallTimeRange(SiteConfigurationInfo siteConfiguration)
        {
            // This keeps the two settings in step with the response. When RemoteActions is present
            // both values are written; when it is missing both settings are deleted, so no earlier
            // times remain.
            if (siteConfiguration.RemoteActions != null)
            {
                // The same two values are also written as preferences in SavePreferenceSettings.
                CentralDataStore.SaveSiteConfigSettingValueAsync(ESiteConfigSettings.ScheduleDriverInstallStartTime, siteConfiguration.RemoteActions.StartTime).GetAsyncResult();
                CentralDataStore.SaveSiteConfigSettingValueAsync(ESiteConfigSettings.ScheduleDriverInstallEndTime, siteConfiguration.RemoteActions.EndTime).GetAsyncResult();
            }
            else
            {
                CentralDataStore.DeleteSiteConfigSettingValueAsync(ESiteConfigSettings.ScheduleDriverInstallStartTime).GetAsyncResult();
                CentralDataStore.DeleteSiteConfigSettingValueAsync(ESiteConfigSettings.ScheduleDriverInstallEndTime).GetAsyncResult();
            }
        }

        /// <summary>
        /// Saves preferences.
        /// </summary>
        /// <param name="siteConfiguration">Instance of SiteConfigurationInfo</param>
        private void SavePreferenceSettings(SiteConfigurationInfo siteConfiguration)
        {
            // Preferences are collected in one dictionary and written in a single call at the end.
            // Dictionary.Add throws on a repeated key, and each key below is added at most once. A
            // null section adds no keys.
            var preferences = new Dictionary<EPreference, string>();

            #region Preferences

            if (siteConfiguration.Preferences != null)
            {
                preferences.Add(EPreference.KeepUpdated, siteConfiguration.Preferences.KeepSupportAssistUpdated);
                preferences.Add(EPreference.IndividualReportRequired, siteConfiguration.Preferences.IncludeSoftwareInformationInCollectedData);
                preferences.Add(EPreference.PIISettings, siteConfiguration.Preferences.PiiSettings);

                // To update apply smart driver model preference (if on CloudDCRM is set to False enforcefully).
                if (siteConfiguration.Preferences.CanApplySmartDriverModel != null)
                {
                    // The result is a nullable bool. Example: DCRMEnabled true with
                    // CanApplySmartDriverModel true stores "False"; DCRMEnabled false with
                    // CanApplySmartDriverModel true stores "True".
                    var applySDM = siteConfiguration.DCRMEnabled ? false : siteConfiguration.Preferences.CanApplySmartDriverModel;
                    _logger.Info($"DCRMEnabled {siteConfiguration.DCRMEnabled}, " +
                        $"canApplySmartDriverModel is updated to {applySDM}.");
                    preferences.Add(EPreference.ApplySmartDriverModel, applySDM.ToString());
                }
            }

            #endregion

            #region Remote Actions

            if (siteConfiguration.RemoteActions != null)
            {
                // The same time range also goes to site configuration settings in
                // SaveScheduleDriverInstallTimeRange. PopulateRemoteActionsInfo reads it back from
                // these preference keys.
                preferences.Add(EPreference.ScheduleDriverInstallStartTime, siteConfiguration.RemoteActions.StartTime);
                preferences.Add(EPreference.ScheduleDriverInstallEndTime, siteConfiguration.RemoteActions.EndTime);
            }
            #endregion

            #region Software Optimization

            if (siteConfiguration.SoftwareOptimization != null)
            {
                preferences.Add(EPreference.NetworkOptimization, siteConfiguration.SoftwareOptimization.NetworkOptimization);
                preferences.Add(EPreference.RemoveSharedVirusAndMalware, siteConfiguration.SoftwareOptimization.RemoveVirusAndMalware);
                // BoostPerformance is derived rather than copied: it is true when any of
                // CleanFiles, TunePerformance or boostPerformance in this section reads "true".
                preferences.Add(EPreference.BoostPerformance, IsBoostPerformanceEnabled(siteConfiguration, SatdPreferenceSection.SoftwareOptimization).ToString());
            }

            #endregion

            #region User Interaction

            if (siteConfiguration.UserInteraction != null)
            {
                // The stored RunBackgroundScan text is "False" only when EnableBackgroundScan is
                // "Y" (case ignored). Any other value, including a missing ScanSchedules section
                // or a null value, stores "True". PopulateScheduleScanInfo maps these back to
                // "true" and "false" respectively.
                var enableBackGroundScan = !string.Equals(siteConfiguration.ScanSchedules?.EnableBackgroundScan, "Y", StringComparison.OrdinalIgnoreCase);

                preferences.Add(EPreference.DisplayApplicationUI, siteConfiguration.UserInteraction.EnableApplicationUI);
                // The Suppress values are stored as given under the Display keys, and a missing
                // value is stored as "False". PopulateUserInteractionInfo reads them back into the
                // same Suppress properties.
                preferences.Add(EPreference.DisplayRebootRequired, (siteConfiguration.UserInteraction.SuppressRebootNotification ?? false).ToString());
                preferences.Add(EPreference.DisplayRemoteScanToast, (siteConfiguration.UserInteraction.SuppressRemoteScanNotification ?? false).ToString());
                preferences.Add(EPreference.DisplayToastNotifications, siteConfiguration.UserInteraction.Notifications);
                preferences.Add(EPreference.DisplayDriverUpdate, siteConfiguration.UserInteraction.DriverUpdates);
                preferences.Add(EPreference.OemUserRole, siteConfiguration.UserInteraction.Role);
                preferences.Add(EPreference.RunBackgroundScan, enableBackGroundScan.ToString());
                preferences.Add(EPreference.RunHardwareScanForNonAdmins, siteConfiguration.UserInteraction.HwScansForNonAdmins.ToString());
                preferences.Add(EPreference.RunDriverUpdatesForNonAdmins, siteConfiguration.UserInteraction.DriverUpdatesForNonAdmins.ToString());

                // ShowLogo is an app setting and is written at once, outside the preference batch.
                // It is true only when both EnableApplicationUI and Notifications read as true.
                var showLogoFlag = siteConfiguration.UserInteraction.EnableApplicationUI.GetBoolValueFromString(false)
                   && siteConfiguration.UserInteraction.Notifications.GetBoolValueFromString(false);
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.ShowLogo, showLogoFlag.ToString()).GetAsyncResult();

            }
            #endregion

            #region Schedule Scans

            if (siteConfiguration.ScanSchedules != null)
            {
                preferences.Add(EPreference.RunScheduledScan, siteConfiguration.ScanSchedules.PerformScheduleScan);
                // Missing flags get defaults: the non-stress-only flag falls back to "False",
                // while network optimization and virus removal fall back to "True".
                preferences.Add(EPreference.CanRunOnlyNonStressTests, siteConfiguration.ScanSchedules.CanRunOnlyNonStressTests?.ToString() ?? "False");
                preferences.Add(EPreference.RunSatdNetworkOptimization, siteConfiguration.ScanSchedules.CanRunNetworkOptimization?.ToString() ?? Boolean.TrueString);
                preferences.Add(EPreference.RunSatdVirusAndMalwareRemoval, siteConfiguration.ScanSchedules.CanRunVirusAndMalware?.ToString() ?? Boolean.TrueString);
                // This uses the same derivation as BoostPerformance, but from the scan schedule's
                // own three flags.
                preferences.Add(EPreference.RunSatdBoostPerformance, IsBoostPerformanceEnabled(siteConfiguration, SatdPreferenceSection.ScanSchedule).ToString());
            }

            #endregion

            #region PCMonitoring
            
            if(siteConfiguration.PCMonitoring != null)
            {
                // The same flag is written to the warranty record by SaveElevatedDetails; here it
                // goes into the preference batch as text.
                preferences.Add(EPreference.Priviledged,siteConfiguration.PCMonitoring.IsElevated.ToString());
            }
            
            #endregion
            // All keys are written in one call. If an earlier step threw, nothing from this
            // dictionary is saved, although ShowLogo may already have been written.
            CentralDataStore.SaveAllPreferencesAsync(preferences).GetAsyncResult();
        }

        /// <summary>
        /// Check whether Boost performance option is enabled or not.
        /// </summary>
        /// <param name="siteConfigurationInfo">Instance of SiteConfigurationInfo</param>
        /// <param name="preferenceSection">Section of the configuration to check</param>
        /// <returns>Is the boost performance option enabled</returns>
        private static bool IsBoostPerformanceEnabled(SiteConfigurationInfo siteConfigurationInfo, SatdPreferenceSection preferenceSection)
        {
            // The result stays false unless the chosen section exists and at least one of its
            // three flags is set.
            bool result = false;

            if(siteConfigurationInfo == null) 
            { 
                return result; 
            }

            switch (preferenceSection)
            {
                case SatdPreferenceSection.SoftwareOptimization:
                    // In case of New Format Response
                    if (siteConfigurationInfo.SoftwareOptimization != null)
                    {
                        // String flags count only when they equal "True", case ignored. A null
                        // flag compares as not true through ?. and == true. Example: CleanFiles
                        // "TRUE" with the other two null gives true.
                        if (siteConfigurationInfo.SoftwareOptimization.CleanFiles?.Equals(Boolean.TrueString, StringComparison.InvariantCultureIgnoreCase) == true ||
                            siteConfigurationInfo.SoftwareOptimization.TunePerformance?.Equals(Boolean.TrueString, StringComparison.InvariantCultureIgnoreCase) == true ||
                            siteConfigurationInfo.SoftwareOptimization.boostPerformance?.Equals(Boolean.TrueString, StringComparison.InvariantCultureIgnoreCase) == true)
                        {
                            result = true;
                        }
                    }

                    break;

                case SatdPreferenceSection.ScanSchedule:
                    //In Case of Old Response Format
                    if (siteConfigurationInfo.ScanSchedules != null)
                    {
                        // These flags are nullable bools, so a null flag counts as false.
                        if (siteConfigurationInfo.ScanSchedules.CanRunCleanFiles == true ||
                           siteConfigurationInfo.ScanSchedules.CanRunTunePerformance == true ||
                           siteConfigurationInfo.ScanSchedules.canRunBoostPerformance == true)
                        {
                            result = true;
                        }
                    }

                    break;

                default:
                    result = false;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Saves data sanitization details.
        /// </summary>
        /// <param name="dataSanitizationInfo">Instance of DataSanitizationInfo</param>
        private void SaveDataSanitizationDetails(DataSanitizationInfo dataSanitizationInfo)
        {
            _logger.Info("Saving Data Sanitization Details.");
            // Without this section, both URLs keep whatever was stored before.
            if (dataSanitizationInfo == null)
            {
                _logger.Warning("No Data Sanitization info received in Site-Configuration.");
                return;
            }
            // A missing URL is stored as an empty string, which overwrites any earlier value.
            var sanitizationPackageUrl = dataSanitizationInfo.SanitizationPackageUrl ?? string.Empty;
            CentralDataStore.SaveSiteConfigSettingValueAsync(ESiteConfigSettings.SanitizationPackageUrl, sanitizationPackageUrl).GetAsyncResult();
            var learnMoreNotificationUrl = dataSanitizationInfo.LearnMoreNotificationUrl ?? string.Empty;
            CentralDataStore.SaveSiteConfigSettingValueAsync(ESiteConfigSettings.LearnMoreNotificationUrl, learnMoreNotificationUrl).GetAsyncResult();
        }

        /// <summary>
        /// Checks if the device is active or not.
        /// </summary>
        /// <param name="siteConfiguration"><see cref="SiteConfigurationInfo"/></param>
        /// <returns>IsActive flag</returns>
        private bool CheckAndHandleDeviceActiveStatus(SiteConfigurationInfo siteConfiguration)
        {
            // There are three cases. Null means the server sent no status and the sync continues.
            // True is stored and the sync continues. False deletes all preferences, stores a
            // DEACTIVATED registration error, stores the status and stops the save.
            var activeStatus = siteConfiguration.Active;
            if (activeStatus is not null)
            {
                _logger.Info($"Device Status Received. IsActive : {activeStatus}");
                if (activeStatus is false)
                {
                    _logger.Warning("Device has been Deactivated.");
                    //clear preferences
                    _logger.Info("Deleting all preferences.");
                    // Preferences are deleted before the registration error is written, and both
                    // happen before the Active setting is stored.
                    CentralDataStore.DeletePreferencesAsync().GetAsyncResult();
                    var error = new RegistrationError { ErrorCode = "DEACTIVATED", ErrorMessage = "Deactivated in TechDirect" };
                    
                    CentralDataStore.SaveRegistrationErrorAsync(error).GetAsyncResult();
                }
                // The stored text is the bool's ToString, "True" or "False", which
                // PopulateIsActiveFlag parses back with ToNullableBool.
                CentralDataStore.SaveSiteConfigSettingValueAsync(ESiteConfigSettings.Active, siteConfiguration.Active.ToString()).GetAsyncResult();
            }
            else
            {
                _logger.Info("Not received device active status from server.");
                //returning true to continue with sync flow.
                return true;
            }
            // The cast cannot fail here because the null case has already returned. It yields
            // false only for a deactivated device.
            return (bool)activeStatus;
        }

        /// <summary>
        /// Populate Remote Actions params for site configuration
        /// </summary>
        /// <param name="options">site configuration query options</param>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void PopulateRemoteActionsInfo(ESiteConfigQueryOptions options, SiteConfigurationInfo siteConfiguration)
        {
            if (options == ESiteConfigQueryOptions.All || options == ESiteConfigQueryOptions.RemoteActions)
            {
                var remoteActionsInfo = new RemoteActionsInfo
                {
                    StartTime = CentralDataStore.GetPreferenceValueAsync(EPreference.ScheduleDriverInstallStartTime).GetAsyncResult(),
                    EndTime = CentralDataStore.GetPreferenceValueAsync(EPreference.ScheduleDriverInstallEndTime).GetAsyncResult()
                };
                siteConfiguration.RemoteActions = remoteActionsInfo;
            }
        }

        /// <summary>
        /// Populate PC Monitoring params for site configuration
        /// </summary>
        /// <param name="options">site configuration query options</param>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void PopulatePcMonitoringInfo(ESiteConfigQueryOptions options, SiteConfigurationInfo siteConfiguration)
        {
            if (options == ESiteConfigQueryOptions.All || options == ESiteConfigQueryOptions.PCMonitoring)
            {
                // PCMonitoring is always set when it is requested. With no warranty record,
                // IsElevated keeps its default value.
                PCMonitoringInfo pcMonitoring = new PCMonitoringInfo();
                WarrantyDetails warrantyDetails = CentralDataStore.GetWarrantyAsync().GetAsyncResult();
                if (warrantyDetails != null)
                {
                    pcMonitoring.IsElevated = warrantyDetails.IsElevated;
                }
                siteConfiguration.PCMonitoring = pcMonitoring;
            }
        }

        /// <summary>
        /// Update flag in SiteConfigurationInfo object based on query options
        /// </summary>
        /// <param name="options">site configuration query options</param>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void PopulateIsActiveFlag(ESiteConfigQueryOptions options, SiteConfigurationInfo siteConfiguration)
        {
            // Active is read from site configuration settings, not preferences, because that is
            // where CheckAndHandleDeviceActiveStatus stores it.
            if (options == ESiteConfigQueryOptions.All || options == ESiteConfigQueryOptions.IsActive)
            {
                var isActive = CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.Active).GetAsyncResult();
                siteConfiguration.Active = isActive.ToNullableBool();
            }
        }

        /// <summary>
        /// Update preferences params for site configuration
        /// </summary>
        /// <param name="options">site configuration query options</param>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void PopulatePreferences(ESiteConfigQueryOptions options, SiteConfigurationInfo siteConfiguration)
        {
            if (options == ESiteConfigQueryOptions.All || options == ESiteConfigQueryOptions.Preferences)
            {
                // Only PiiSettings and CanApplySmartDriverModel are read back; the other
                // Preferences fields stay at their defaults.
                PreferencesInfo preferences = new PreferencesInfo
                {
                    PiiSettings = CentralDataStore.GetPreferenceValueAsync(EPreference.PIISettings).GetAsyncResult()
                };

                var applySmartDriverModel = CentralDataStore.GetPreferenceValueAsync(EPreference.ApplySmartDriverModel).GetAsyncResult();
                // This gives back the value after the DCRM override in SavePreferenceSettings, not
                // the value the server sent.
                preferences.CanApplySmartDriverModel = applySmartDriverModel.ToNullableBool();
                siteConfiguration.Preferences = preferences;
            }
        }

        /// <summary>
        /// Update scan schedules params for site configuration
        /// </summary>
        /// <param name="options">site configuration query options</param>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void PopulateScheduleScanInfo(ESiteConfigQueryOptions options, SiteConfigurationInfo siteConfiguration)
        {
            if (options == ESiteConfigQueryOptions.All || options == ESiteConfigQueryOptions.ScanSchedules)
            {
                ScanScheduleInfo scanSchedules = new ScanScheduleInfo();

                // Most flags are stored as text and turned back into nullable bools here, while
                // PerformScheduleScan stays as text.
                var performScheduleScan = CentralDataStore.GetPreferenceValueAsync(EPreference.RunScheduledScan).GetAsyncResult();
                scanSchedules.PerformScheduleScan = performScheduleScan;

                var canRunCleanFiles = CentralDataStore.GetPreferenceValueAsync(EPreference.CanRunCleanFiles).GetAsyncResult();
                scanSchedules.CanRunCleanFiles = canRunCleanFiles.ToNullableBool();
                var canRunNetworkOptimization = CentralDataStore.GetPreferenceValueAsync(EPreference.RunSatdNetworkOptimization).GetAsyncResult();
                scanSchedules.CanRunNetworkOptimization = canRunNetworkOptimization.ToNullableBool();
                var canRunOnlyNonStressTests = CentralDataStore.GetPreferenceValueAsync(EPreference.CanRunOnlyNonStressTests).GetAsyncResult();
                scanSchedules.CanRunOnlyNonStressTests = canRunOnlyNonStressTests.ToNullableBool();
                var canRunTunePerformance = CentralDataStore.GetPreferenceValueAsync(EPreference.CanRunTunePerformance).GetAsyncResult();
                scanSchedules.CanRunTunePerformance = canRunTunePerformance.ToNullableBool();
                var canRunVirusAndMalware = CentralDataStore.GetPreferenceValueAsync(EPreference.RunSatdVirusAndMalwareRemoval).GetAsyncResult();
                scanSchedules.CanRunVirusAndMalware = canRunVirusAndMalware.ToNullableBool();
                var runBackgroundScan = CentralDataStore.GetPreferenceValueAsync(EPreference.RunBackgroundScan).GetAsyncResult();
                // This is the inverse of the mapping in SavePreferenceSettings: stored text that
                // reads as true gives "false", and anything else gives "true".
                scanSchedules.EnableBackgroundScan = runBackgroundScan.GetBoolValueFromString() ? "false" : "true";
                // Schedules are matched by ScanName against the enum member names. FirstOrDefault
                // takes the first match, and a missing schedule leaves its fields unset. Start and
                // end times come only from the SystemOptimization schedule.
                var schedules = CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult() ?? new();
                var swSchedule = schedules.FirstOrDefault(x => x.ScanName == EScheduleScanName.SystemOptimization.ToString());
                if (swSchedule != null)
                {
                    scanSchedules.SwScanFrequency = swSchedule.FrequencyPeriod.ToString();
                    scanSchedules.StartTime = swSchedule.StartTime;
                    scanSchedules.EndTime = swSchedule.EndTime;
                }
                var hwSchedule = schedules.FirstOrDefault(x => x.ScanName == EScheduleScanName.HardwareScan.ToString());
                if (hwSchedule != null)
                {
                    scanSchedules.HwScanFrequency = hwSchedule.FrequencyPeriod.ToString();
                }
                var driverSchedule = schedules.FirstOrDefault(x => x.ScanName == EScheduleScanName.DriversDownloads.ToString());
                if (driverSchedule != null)
                {
                    scanSchedules.DriverScanFrequency = driverSchedule.FrequencyPeriod.ToString();
                }
                siteConfiguration.ScanSchedules = scanSchedules;
            }
        }

        /// <summary>
        /// Update SoftwareOptimization params for site configuration
        /// </summary>
        /// <param name="options">site configuration query options</param>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void PopulateSoftwareOptimizationInfo(ESiteConfigQueryOptions options, SiteConfigurationInfo siteConfiguration)
        {
            if (options == ESiteConfigQueryOptions.All || options == ESiteConfigQueryOptions.SoftwareOptimization)
            {
                SoftwareOptimizationInfo softwareOptimization = new SoftwareOptimizationInfo
                {
                    CleanFiles = CentralDataStore.GetPreferenceValueAsync(EPreference.CleanFiles).GetAsyncResult(),
                    TunePerformance = CentralDataStore.GetPreferenceValueAsync(EPreference.TunePerformance).GetAsyncResult(),
                    NetworkOptimization = CentralDataStore.GetPreferenceValueAsync(EPreference.NetworkOptimization).GetAsyncResult(),
                    RemoveVirusAndMalware = CentralDataStore.GetPreferenceValueAsync(EPreference.RemoveSharedVirusAndMalware).GetAsyncResult()
                };
                siteConfiguration.SoftwareOptimization = softwareOptimization;
            }
        }

        /// <summary>
        /// Update user interaction params for site configuration
        /// </summary>
        /// <param name="options">site configuration query options</param>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void PopulateUserInteractionInfo(ESiteConfigQueryOptions options, SiteConfigurationInfo siteConfiguration)
        {
            if (options == ESiteConfigQueryOptions.All || options == ESiteConfigQueryOptions.UserInteraction)
            {
                UserInteractionInfo userInteraction = new UserInteractionInfo
                {
                    Notifications = CentralDataStore.GetPreferenceValueAsync(EPreference.DisplayToastNotifications).GetAsyncResult(),
                    Role = CentralDataStore.GetPreferenceValueAsync(EPreference.OemUserRole).GetAsyncResult(),
                    EnableApplicationUI = CentralDataStore.GetPreferenceValueAsync(EPreference.DisplayApplicationUI).GetAsyncResult()
                };

                // These are read from the Display keys that SavePreferenceSettings filled with the
                // Suppress values, so the round trip keeps their meaning.
                var displayRebootRequired = CentralDataStore.GetPreferenceValueAsync(EPreference.DisplayRebootRequired).GetAsyncResult();
                userInteraction.SuppressRebootNotification = displayRebootRequired.ToNullableBool();
                var disableRemoteScanNotification = CentralDataStore.GetPreferenceValueAsync(EPreference.DisplayRemoteScanToast).GetAsyncResult();
                userInteraction.SuppressRemoteScanNotification = disableRemoteScanNotification.ToNullableBool();
                siteConfiguration.UserInteraction = userInteraction;
            }
        }

        /// <summary>
        /// Update DataSanitization params for site configuration
        /// </summary>
        /// <param name="options">site configuration query options</param>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void PopulateDataSanitizationInfo(ESiteConfigQueryOptions options, SiteConfigurationInfo siteConfiguration)
        {
            if (options == ESiteConfigQueryOptions.All || options == ESiteConfigQueryOptions.DataSanitization)
            {
                DataSanitizationInfo dataSanitizationInfo = new DataSanitizationInfo();
                // Both URLs are read from the settings that SaveDataSanitizationDetails writes.
                var sanitizationPackageUrl = CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.SanitizationPackageUrl).GetAsyncResult();
                dataSanitizationInfo.SanitizationPackageUrl = sanitizationPackageUrl;
                var learnMoreNotificationUrl = CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.LearnMoreNotificationUrl).GetAsyncResult();
                dataSanitizationInfo.LearnMoreNotificationUrl = learnMoreNotificationUrl;
                siteConfiguration.DataSanitizationInfo = dataSanitizationInfo;
            }
        }

        /// <summary>
        /// Gets the SiteConfigurationInfo object from Cache
        /// </summary>
        /// <returns>SiteConfigurationInfo object</returns>
        private SiteConfigurationInfo GetConfigurationFromCache()
        {
            try
            {
                // The cache is null after construction and after each successful sync.
                if (_siteConfigurationCache == null)
                {
                    return null;
                }
                // Each read deserializes a new object from the JSON, so a caller that changes the
                // returned object does not change the cache.
                return JsonSerializer.Deserialize<SiteConfigurationInfo>(_siteConfigurationCache.SecureStrToString());
            }
            catch (Exception ex)
            {
                // A cache that fails to parse is treated as a miss and GetSiteConfiguration
                // rebuilds from the store. The cache itself is not cleared here, so it is replaced
                // only by the next UpdateCache.
                _logger.Error("Failed to deserialize configuration from cache | Error : " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Updates the cache
        /// </summary>
        /// <param name="siteConfiguration">siteconfiguration object</param>
        private void UpdateCache(SiteConfigurationInfo siteConfiguration)
        {
            // The configuration is serialized to JSON and kept as a SecureString, replacing any
            // earlier cache.
            var jsonResponse = JsonSerializer.Serialize<SiteConfigurationInfo>(siteConfiguration);
            _siteConfigurationCache = jsonResponse.ToSecureString();
        }

        /// <summary>
        /// Save custom catalog details.
        /// </summary>
        /// <param name="siteConfiguration">Instance of SiteConfigurationInfo</param>
        private void SaveCustomCatalogDetails(SiteConfigurationInfo siteConfiguration)
        {
            // A missing record is treated as a new default one, which is written only if its
            // DCRMEnabled differs from the response.
            CustomCatalogDetails customCatalogDetails = CentralDataStore.GetCustomCatalogDetailsAsync().GetAsyncResult() ?? new CustomCatalogDetails();
            if (customCatalogDetails.DCRMEnabled != siteConfiguration.DCRMEnabled)
            {
                _logger.Info($"DCRMEnabled flag is updated to {siteConfiguration.DCRMEnabled}.");
                customCatalogDetails.DCRMEnabled = siteConfiguration.DCRMEnabled;
                CentralDataStore.UpdateCustomCatalogDetailsAsync(customCatalogDetails).GetAsyncResult();
                // The feature preference timestamp is updated only when the DCRM flag actually
                // changes.
                CentralDataStore.SavePreferenceValueAsync(EPreference.LastFeaturePreferenceUpdateTime,
                    DateTime.Now.ToUnixTimeStamp().ToString()).GetAsyncResult();
            }
        }

        private void RaiseSiteConfigurationError(SiteConfigurationErrorCodes errorCode)
        {
            // The event name is the enum member's name, the error code travels in the args Tag,
            // and this service is the sender.
            _logger.Info($"SiteConfigurationError event raised for {errorCode}");
            _agent.RaiseEvent(SiteConfigurationEvents.SiteConfigurationError.ToString(),
                this, new EventManagerArgs() { Tag = new SiteConfigurationErrorEventArgs { SiteConfigurationErrorCode = errorCode } });
        }

        private void TriggerVersionUpdate()
        {
            // Device details are read again here, after the sync has saved its sections.
            DeviceDetails deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();
            if (deviceDetails == null)
            {
                _logger.Error("Device details is NULL.");
                return;
            }
            // The host name in its TOKEN PII form is compared with the HostName app setting, case
            // ignored. Equal values mean no version update.
            var hostNameToken = deviceDetails.GetHostNameByPii("TOKEN");
            var cachedHostNameToken = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.HostName).GetAsyncResult();
            if (String.Equals(hostNameToken, cachedHostNameToken, StringComparison.OrdinalIgnoreCase))
            {
                _logger.Info("No change in PII.");
                return;
            }
            // Before the update starts, IsUpToDate is set to "false" and the retry counter for the
            // scan schedule is reset to "0".
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsUpToDate, "false", false).GetAsyncResult();
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.NumRetriesForSiteConfigurationScanSchedule, "0").GetAsyncResult();
            _logger.Info("PII Change detected. Triggering Update call.");
            // The returned task is not waited on, so the sync goes on to write LastUpdated without
            // waiting for the update to finish.
            Registration.UpdateVersionAsync();
        }
    }
}
