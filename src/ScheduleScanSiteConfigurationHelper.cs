/*
 * Builds the list of scheduled scans from the site configuration. It reads the start and end
 * times, the frequency types and the auto-optimization flag, then loads the stored scan rows. It
 * adds any of the three required scans that are missing. Finally it overwrites each row's time
 * window, frequency type and period through the frequency helper, changing and returning the same
 * list object the store returned.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    [SupportedOSPlatform("windows")]
    public class ScheduleScanSiteConfigurationHelper : IScheduleScanSiteConfigurationHelper
    {
        public ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;
        private readonly IAgent _agent;
        private readonly IPluginResolver _pluginResolver;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(ScheduleScanSiteConfigurationHelper));
        private readonly IScheduleScanFrequencyHelper _frequencyHelper;

        public ScheduleScanSiteConfigurationHelper(IAgent agent, IPluginResolver pluginResolver, IScheduleScanFrequencyHelper frequencyHelper)
        {
            _agent = agent;
            _pluginResolver = pluginResolver;
            _frequencyHelper = frequencyHelper;
        }

        /// <summary>
        /// Gives the list of Schedule Scan after parsing and updating the Site Info
        /// </summary>
        /// <returns>list of scan with updated field</returns>
        public List<ScheduleScan> GetScheduledScans(SiteConfigurationInfo siteInformation)
        {
            _logger.Info("Fetching Scheduled Scans.");
            var scanTimeRange = GetScheduleScanTimeRange(siteInformation);
            var scanFrequency = _frequencyHelper.GetFrequencyTypeForAllScheduleScans(siteInformation);
            // Read once and applied to every scan, so all scans share the same auto-scan flag and
            // time window.
            bool isAutoScanEnabled = GetIsAutoOptimizationEnabled(siteInformation);
            var scheduleScans = CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult();

            // Runs before the loop so that the added rows also receive every field set below.
            PopulateRequiredScans(scheduleScans);
            foreach (var scan in scheduleScans)
            {
                scan.IsAutoScanEnabled = isAutoScanEnabled;
                scan.StartTime = scanTimeRange.StartTime.ToString();
                scan.EndTime = scanTimeRange.EndTime.ToString();
                var frequencyType = _frequencyHelper.GetFrequencyTypeForGivenScan(scan.ScanName, scanFrequency);
                // A scan whose frequency stayed None is saved as "None" and, through
                // GetPeriodForGivenFrequencyType, gets the weekly period.
                scan.FrequencyType = frequencyType.ToString();
                // Called once per scan, so the store is read again and new random defaults are
                // drawn each time; a stored period for the scan's frequency type replaces the
                // random one.
                var schedulePeriod = _frequencyHelper.GetScheduleScanFrequencyPeriod();
                scan.FrequencyPeriod = _frequencyHelper.GetPeriodForGivenFrequencyType(frequencyType, schedulePeriod);
            }
            return scheduleScans;
        }
        /// <summary>
        /// Parses the Schedule scan start and end time from the site info and specifies the default value if null
        /// </summary>
        /// <returns>Schedule scan start and end time object</returns>
        internal TimeRange GetScheduleScanTimeRange(SiteConfigurationInfo siteInformation)
        {
            TimeRange timeRange = new();
            // The helper already substitutes 00:00:01 and 23:59:59 for unparsable input, and
            // TimeSpan.ToString uses the constant format, e.g. "00:00:01".
            timeRange.StartTime = _frequencyHelper.GetScheduleScanStartTime(siteInformation?.ScanSchedules?.StartTime).ToString() ?? new TimeSpan(00, 00, 01).ToString();
            timeRange.EndTime = _frequencyHelper.GetScheduleScanEndTime(siteInformation?.ScanSchedules?.EndTime).ToString() ?? new TimeSpan(23, 59, 59).ToString();
            return timeRange;
        }

        /// <summary>
        /// Parses the Auto Optimization status
        /// </summary>
        /// <param name="siteInformation">Site configuration info</param>
        /// <returns>Auto Optimization status (true / false)</returns>
        internal static bool GetIsAutoOptimizationEnabled(SiteConfigurationInfo siteInformation)
        {
            // bool.TryParse ignores case and surrounding whitespace; null, empty or any other text
            // gives false.
            if (bool.TryParse(siteInformation?.ScanSchedules?.AutomaticOptimizationFrequency, out bool autoOptimization))
            {
                return autoOptimization;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Adds System Optimization/Driver download scan if missing in the schedule_scan table
        /// </summary>
        internal static void AddScanByTypeIfMissing(List<ScheduleScan> scheduleScans, EScheduleScanName eScheduleScan)
        {
            string scanName = eScheduleScan.ToString();
            // The name check ignores case, so an existing "driversdownloads" row prevents a
            // duplicate; the new row carries only its name until the caller fills in the rest.
            if (!scheduleScans.Any(x => string.Equals(x.ScanName, scanName, StringComparison.OrdinalIgnoreCase)))
                scheduleScans.Add(new ScheduleScan() { ScanName = scanName, });
        }

        internal static void PopulateRequiredScans(List<ScheduleScan> scheduleScans)
        {
            // Missing scans are appended in this order, after the stored rows.
            List<EScheduleScanName> scheduleScanNames = new()
            {
                EScheduleScanName.DriversDownloads,
                EScheduleScanName.HardwareScan,
                EScheduleScanName.SystemOptimization,
            };

            foreach (var eScheduleScan in scheduleScanNames)
            {
                AddScanByTypeIfMissing(scheduleScans, eScheduleScan);
            }
        }

    }
}
