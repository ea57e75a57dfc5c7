// Replaces the client's Torritix.SupportAssist.Client.DomainModel: the site configuration, the stored records and the enums that the plug-in uses.
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Text.Json.Serialization;

namespace Torritix.SupportAssist.Client.DomainModel
{
    /// <summary>
    /// The server's reply: the configuration and the signed checksum over it.
    /// </summary>
    public class SiteConfigurationResponse
    {
        /// <summary>
        /// The site's configuration.
        /// </summary>
        [JsonPropertyName("siteConfiguration")]
        public SiteConfigurationInfo Configuration { get; set; }

        /// <summary>
        /// The signature over the configuration's checksum.
        /// </summary>
        [JsonPropertyName("checkSum")]
        public string Checksum { get; set; }
    }

    /// <summary>
    /// A site's configuration, section by section.
    /// </summary>
    public class SiteConfigurationInfo
    {
        /// <summary>
        /// False when the device has been deactivated.
        /// </summary>
        [JsonPropertyName("active")]
        public bool? Active { get; set; }

        /// <summary>
        /// Whether the site's driver catalog is managed in the cloud.
        /// </summary>
        [JsonPropertyName("dcrmEnabled")]
        public bool DCRMEnabled { get; set; }

        /// <summary>
        /// The preferences section.
        /// </summary>
        [JsonPropertyName("preferences")]
        public PreferencesInfo Preferences { get; set; }

        /// <summary>
        /// The scan schedules section.
        /// </summary>
        [JsonPropertyName("scanSchedules")]
        public ScanScheduleInfo ScanSchedules { get; set; }

        /// <summary>
        /// The software optimization section.
        /// </summary>
        [JsonPropertyName("softwareOptimization")]
        public SoftwareOptimizationInfo SoftwareOptimization { get; set; }

        /// <summary>
        /// The user interaction section.
        /// </summary>
        [JsonPropertyName("userInteraction")]
        public UserInteractionInfo UserInteraction { get; set; }

        /// <summary>
        /// The PC monitoring section.
        /// </summary>
        [JsonPropertyName("pcMonitoring")]
        public PCMonitoringInfo PCMonitoring { get; set; }

        /// <summary>
        /// The remote actions section.
        /// </summary>
        [JsonPropertyName("remoteActions")]
        public RemoteActionsInfo RemoteActions { get; set; }

        /// <summary>
        /// The data sanitization section.
        /// </summary>
        [JsonPropertyName("dataSanitizationInfo")]
        public DataSanitizationInfo DataSanitizationInfo { get; set; }
    }

    /// <summary>
    /// The preferences section.
    /// </summary>
    public class PreferencesInfo
    {
        [JsonPropertyName("keepSupportAssistUpdated")]
        public string KeepSupportAssistUpdated { get; set; }

        [JsonPropertyName("includeSoftwareInformationInCollectedData")]
        public string IncludeSoftwareInformationInCollectedData { get; set; }

        [JsonPropertyName("piiSettings")]
        public string PiiSettings { get; set; }

        [JsonPropertyName("canApplySmartDriverModel")]
        public bool? CanApplySmartDriverModel { get; set; }
    }

    /// <summary>
    /// The scan schedules section.
    /// </summary>
    public class ScanScheduleInfo
    {
        [JsonPropertyName("performScheduleScan")]
        public string PerformScheduleScan { get; set; }

        [JsonPropertyName("frequency")]
        public string Frequency { get; set; }

        [JsonPropertyName("swScanFrequency")]
        public string SwScanFrequency { get; set; }

        [JsonPropertyName("hwScanFrequency")]
        public string HwScanFrequency { get; set; }

        [JsonPropertyName("driverScanFrequency")]
        public string DriverScanFrequency { get; set; }

        [JsonPropertyName("startTime")]
        public string StartTime { get; set; }

        [JsonPropertyName("endTime")]
        public string EndTime { get; set; }

        [JsonPropertyName("automaticOptimizationFrequency")]
        public string AutomaticOptimizationFrequency { get; set; }

        [JsonPropertyName("enableBackgroundScan")]
        public string EnableBackgroundScan { get; set; }

        [JsonPropertyName("canRunCleanFiles")]
        public bool? CanRunCleanFiles { get; set; }

        [JsonPropertyName("canRunNetworkOptimization")]
        public bool? CanRunNetworkOptimization { get; set; }

        [JsonPropertyName("canRunOnlyNonStressTests")]
        public bool? CanRunOnlyNonStressTests { get; set; }

        [JsonPropertyName("canRunTunePerformance")]
        public bool? CanRunTunePerformance { get; set; }

        [JsonPropertyName("canRunVirusAndMalware")]
        public bool? CanRunVirusAndMalware { get; set; }

        [JsonPropertyName("canRunBoostPerformance")]
        public bool? canRunBoostPerformance { get; set; }
    }

    /// <summary>
    /// The software optimization section.
    /// </summary>
    public class SoftwareOptimizationInfo
    {
        [JsonPropertyName("cleanFiles")]
        public string CleanFiles { get; set; }

        [JsonPropertyName("tunePerformance")]
        public string TunePerformance { get; set; }

        [JsonPropertyName("networkOptimization")]
        public string NetworkOptimization { get; set; }

        [JsonPropertyName("removeVirusAndMalware")]
        public string RemoveVirusAndMalware { get; set; }

        [JsonPropertyName("boostPerformance")]
        public string boostPerformance { get; set; }
    }

    /// <summary>
    /// The user interaction section.
    /// </summary>
    public class UserInteractionInfo
    {
        [JsonPropertyName("enableApplicationUI")]
        public string EnableApplicationUI { get; set; }

        [JsonPropertyName("notifications")]
        public string Notifications { get; set; }

        [JsonPropertyName("driverUpdates")]
        public string DriverUpdates { get; set; }

        [JsonPropertyName("role")]
        public string Role { get; set; }

        [JsonPropertyName("suppressRebootNotification")]
        public bool? SuppressRebootNotification { get; set; }

        [JsonPropertyName("suppressRemoteScanNotification")]
        public bool? SuppressRemoteScanNotification { get; set; }

        [JsonPropertyName("hwScansForNonAdmins")]
        public bool? HwScansForNonAdmins { get; set; }

        [JsonPropertyName("driverUpdatesForNonAdmins")]
        public bool? DriverUpdatesForNonAdmins { get; set; }
    }

    /// <summary>
    /// The PC monitoring section.
    /// </summary>
    public class PCMonitoringInfo
    {
        [JsonPropertyName("isElevated")]
        public bool IsElevated { get; set; }
    }

    /// <summary>
    /// The remote actions section: the driver install time range.
    /// </summary>
    public class RemoteActionsInfo
    {
        [JsonPropertyName("startTime")]
        public string StartTime { get; set; }

        [JsonPropertyName("endTime")]
        public string EndTime { get; set; }
    }

    /// <summary>
    /// The data sanitization section.
    /// </summary>
    public class DataSanitizationInfo
    {
        [JsonPropertyName("sanitizationPackageUrl")]
        public string SanitizationPackageUrl { get; set; }

        [JsonPropertyName("learnMoreNotificationUrl")]
        public string LearnMoreNotificationUrl { get; set; }
    }

    /// <summary>
    /// A stored scan schedule; as a record, its ToString shows all its values.
    /// </summary>
    public record ScheduleScan
    {
        public string ScanName { get; set; }

        public string FrequencyType { get; set; }

        public int FrequencyPeriod { get; set; }

        public string StartTime { get; set; }

        public string EndTime { get; set; }

        public bool IsAutoScanEnabled { get; set; }

        public long ModifiedTime { get; set; }
    }

    /// <summary>
    /// The client's install details.
    /// </summary>
    public class InstallDetails
    {
        public string Version { get; set; }

        public string Build { get; set; }
    }

    /// <summary>
    /// The device's details.
    /// </summary>
    public class DeviceDetails
    {
        public string ServiceTag { get; set; }

        public string HostName { get; set; }

        /// <summary>
        /// Returns the host name as the PII setting shows it: "TOKEN" gives its hex SHA-256.
        /// </summary>
        public string GetHostNameByPii(string piiSetting)
        {
            if (piiSetting == "TOKEN" && HostName != null)
            {
                return ChecksumValidatorUtility.GetCheckSumValue(HostName);
            }
            return HostName;
        }
    }

    /// <summary>
    /// The device's registration details.
    /// </summary>
    public class RegistrationDetails
    {
        public string RegistrationId { get; set; }
    }

    /// <summary>
    /// The device's warranty details.
    /// </summary>
    public class WarrantyDetails
    {
        public bool IsElevated { get; set; }
    }

    /// <summary>
    /// The custom catalog details.
    /// </summary>
    public class CustomCatalogDetails
    {
        public bool DCRMEnabled { get; set; }
    }

    /// <summary>
    /// A registration error.
    /// </summary>
    public class RegistrationError
    {
        public string ErrorCode { get; set; }

        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// How the scheduler runs a job.
    /// </summary>
    public class SchedulerConfiguration
    {
        public PrimaryTriggerCondition PrimaryTriggerCondition { get; set; }

        public int TimeIntervalInMinutes { get; set; }
    }

    public enum PrimaryTriggerCondition
    {
        None
    }

    public enum EServiceType
    {
        SiteConfiguration
    }

    public enum EFeatureName
    {
        Commercial
    }

    public enum ELaunchContext
    {
        UI
    }

    public enum SatdPreferenceSection
    {
        SoftwareOptimization,
        ScanSchedule
    }

    public enum EScanScheduled
    {
        None,
        Weekly,
        Monthly,
        Quarterly
    }

    public enum EScheduleScanName
    {
        SystemOptimization,
        HardwareScan,
        DriversDownloads
    }

    /// <summary>
    /// What GetSiteConfiguration returns: the whole stored configuration or one section. The
    /// manager's and the service interface's combinations both ask for the whole one (All).
    /// </summary>
    [Flags]
    public enum ESiteConfigQueryOptions
    {
        SiteConfigurationFromServer = 1,
        SavedSiteConfiguration = 2,
        SaveConfiguration = SiteConfigurationFromServer,
        OverrideConfiguration = SavedSiteConfiguration,
        All = SaveConfiguration | OverrideConfiguration,
        IsActive = 4,
        Preferences = 8,
        ScanSchedules = 16,
        SoftwareOptimization = 32,
        UserInteraction = 64,
        PCMonitoring = 128,
        RemoteActions = 256,
        DataSanitization = 512
    }

    public enum ESiteConfigSettings
    {
        Active,
        LastUpdated,
        ScheduleDriverInstallStartTime,
        ScheduleDriverInstallEndTime,
        SanitizationPackageUrl,
        LearnMoreNotificationUrl
    }

    public enum EAppSetting
    {
        ChinaCountry,
        ChinaCountryDetectionFlag,
        HostName,
        IsUpToDate,
        LastSuccessfulRegistrationTimeStamp,
        NumRetriesForSiteConfigurationScanSchedule,
        ShowLogo
    }

    public enum EPreference
    {
        ApplySmartDriverModel,
        BoostPerformance,
        CanRunCleanFiles,
        CanRunOnlyNonStressTests,
        CanRunTunePerformance,
        CleanFiles,
        DisplayApplicationUI,
        DisplayDriverUpdate,
        DisplayRebootRequired,
        DisplayRemoteScanToast,
        DisplayToastNotifications,
        IndividualReportRequired,
        KeepUpdated,
        LastFeaturePreferenceUpdateTime,
        NetworkOptimization,
        OemUserRole,
        PIISettings,
        Priviledged,
        RemoveSharedVirusAndMalware,
        RunBackgroundScan,
        RunDriverUpdatesForNonAdmins,
        RunHardwareScanForNonAdmins,
        RunSatdBoostPerformance,
        RunSatdNetworkOptimization,
        RunSatdVirusAndMalwareRemoval,
        RunScheduledScan,
        ScheduleDriverInstallEndTime,
        ScheduleDriverInstallStartTime,
        TunePerformance
    }

    public enum SiteConfigurationEvents
    {
        IOTSiteConfigurationChanged,
        SiteConfigurationSaved,
        SiteConfigurationError
    }

    public enum ECentralDataStoreEvents
    {
        RegistrationStatusChanged,
        DeviceDeactivated
    }

    public enum EScheduleEventName
    {
        HalfHourlySiteConfigurationJob
    }

    public enum SiteConfigurationErrorCodes
    {
        Unknown,
        InvalidDomain,
        ServiceTagNotAvailable,
        JwtNotAvailable,
        FailedToInstallCertificate,
        EmptyServerResponse,
        ChecksumValidationFailed
    }
}
