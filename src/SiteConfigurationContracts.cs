using Torritix.SupportAssist.Client.DomainModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Torritix.SupportAssist.Client.ServiceRegistry;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    /// <summary>
    /// Start and end times are kept as strings and only become TimeSpan values through the
    /// frequency helper's start and end time methods.
    /// </summary>
    public struct TimeRange
    {
        public string StartTime { get; set; }
        public string EndTime { get; set; }
    }

    /// <summary>
    /// Holds one period value per frequency type, so the right one is picked by
    /// GetPeriodForGivenFrequencyType.
    /// </summary>
    public struct FrequencyPeriod
    {
        public int WeeklyFrequencyPeriod { get; set; }
        public int MonthlyFrequencyPeriod { get; set; }
        public int QuarterlyFrequencyPeriod { get; set; }
    }

    /// <summary>
    /// Each scan kind carries its own frequency, with CommonFrequency kept alongside as a separate
    /// value.
    /// </summary>
    public struct FrequencyType
    {
        /// <summary>
        /// Being a struct, a FrequencyType passed to GetFrequencyTypeForGivenScan is copied, so
        /// changes made there do not reach the caller.
        /// </summary>
        public EScanScheduled DriverScanFrequency { get; set; }
        public EScanScheduled SwScanFrequency { get; set; }
        public EScanScheduled HwScanFrequency { get; set; }
        public EScanScheduled CommonFrequency { get; set; }
    }
    public interface IChecksumValidationHelper
    {
        /// <summary>
        /// Validate Checksum
        /// </summary>
        /// <param name="serializedResponse">Serialized response</param>
        /// <param name="siteConfigurationResponse">Site configuration response</param>
        bool ValidateChecksum(string serializedResponse, SiteConfigurationResponse siteConfigurationResponse);

        /// <summary>
        /// Install the certificates required for SCG server checksum calculation.
        /// </summary>
         bool InstallCertificate();
    }
    public interface IScheduleScanFrequencyHelper
    {
        FrequencyPeriod GetScheduleScanFrequencyPeriod();

        /// <summary>
        /// returns the frequency type for a schedule specified by the user.
        /// </summary>
        EScanScheduled GetFrequencyTypeForGivenScan(string scanName, FrequencyType frequencyType);

        /// <summary>
        /// returns the selected frequency period for the corresponding frequency type       
        /// </summary>
        int GetPeriodForGivenFrequencyType(EScanScheduled frequencyType, FrequencyPeriod frequencyPeriod);

        /// <summary>
        /// returns the scan start time
        /// </summary>
        TimeSpan GetScheduleScanStartTime(string startTime);

        /// <summary>
        /// returns the scan end time
        /// </summary>
        TimeSpan GetScheduleScanEndTime(string endTime);

        /// <summary>
        /// randomly selects a date to trigger the schedule for the frequency types monthly and quarterly.
        /// </summary>
        int GetRandomScheduleFrequencyPeriod(EScanScheduled scanType);

        /// <summary>
        /// Parse the frequency fetched from site configuration server
        /// </summary>
        EScanScheduled ParseScheduleScanFrequency(string frequency);

        /// <summary>
        /// This method returns the schedule scan time type for all schedule scan types.
        /// </summary>
        FrequencyType GetFrequencyTypeForAllScheduleScans(SiteConfigurationInfo siteInformation);
    }
    public interface IScheduleScanSiteConfigurationHelper
    {
        List<ScheduleScan> GetScheduledScans(SiteConfigurationInfo siteInformation);
    }
    public interface ISiteConfigurationRestInterface
    {
        /// <summary>
        /// The jwt is passed straight through to the request, and the raw response comes back as a
        /// string.
        /// </summary>
        string GetSiteConfigurationResponse(string jwt);
    }
    public interface ISiteConfigurationService
    {
        /// <summary>
        /// Check if the saved site configuration is available in the disk.
        /// </summary>
        /// <returns>A value that indicates if the saved site config is available.</returns>
        bool IsSavedConfigurationAvailable();

        /// <summary>
        /// Returns Site Configuration information.
        /// </summary>
        /// <param name="options">
        /// Site Configuration options.
        /// </param>
        SiteConfigurationInfo GetSiteConfiguration(ESiteConfigQueryOptions options = ESiteConfigQueryOptions.SiteConfigurationFromServer | ESiteConfigQueryOptions.SavedSiteConfiguration);

        /// <summary>
        /// Syncronize the site configuration from SCG server.
        /// </summary>
        bool SyncSiteConfiguration();

    }
    public interface ISiteConfigurationUrlRegistry
    {
        public string SiteConfigUrl { get; }
    }
    public interface ISiteConfigurationKeyProvider
    {
        /// <summary>
        /// returns the key that decrypts the site configuration service address.
        /// </summary>
        string GetAccessProviderKey();

        /// <summary>
        /// returns the gateway api key for the given build.
        /// </summary>
        string GetSatdGatewayApiKey(string build);
    }

    /// <summary>
    /// The daily schedule name is a fixed constant, so code that registers the job and code that
    /// looks it up by name refer to the same entry.
    /// </summary>
    internal static class SiteConfigurationConstants
    {
        public const string SiteConfigurationDailyScheduleName = "SiteConfigurationDailyJob";
    }

}
