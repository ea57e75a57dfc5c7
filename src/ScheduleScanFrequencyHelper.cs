/*
 * Decides when scheduled scans run: each scan's frequency type, the period value used within that
 * frequency, and the daily start and end times. Frequencies come from the site configuration first
 * and fall back to the rows already stored in the central data store. Periods start as random
 * values and are replaced by stored ones. Unparsable times and frequencies fall back to fixed
 * defaults rather than failing.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    [SupportedOSPlatform("windows")]
    public class ScheduleScanFrequencyHelper : IScheduleScanFrequencyHelper
    {
        /// <summary>
        /// Resolved through the plugin resolver on every access; the as cast yields null if the
        /// resolved plugin is not an ICentralDataStore.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;
        private readonly IAgent _agent;
        private readonly IPluginResolver _pluginResolver;

        public ScheduleScanFrequencyHelper(IAgent agent, IPluginResolver pluginResolver)
        {
            _agent = agent;
            _pluginResolver = pluginResolver;
        }
        /// <summary>
        /// Each of the three known scan names gets its own frequency field, and any other name,
        /// including null, gets CommonFrequency. Example: "HardwareScan" with HwScanFrequency set
        /// to Quarterly returns Quarterly.
        /// </summary>
        public EScanScheduled GetFrequencyTypeForGivenScan(string scanName, FrequencyType frequencyType)
        {
            return scanName switch
            {
                nameof(EScheduleScanName.DriversDownloads) => frequencyType.DriverScanFrequency,
                nameof(EScheduleScanName.SystemOptimization) => frequencyType.SwScanFrequency,
                nameof(EScheduleScanName.HardwareScan) => frequencyType.HwScanFrequency,
                _ => frequencyType.CommonFrequency
            };
        }
        /// <summary>
        /// None, and any value other than the three named ones, falls back to the weekly period.
        /// </summary>
        public int GetPeriodForGivenFrequencyType(EScanScheduled frequencyType, FrequencyPeriod frequencyPeriod)
        {
            return frequencyType switch
            {
                EScanScheduled.Weekly => frequencyPeriod.WeeklyFrequencyPeriod,
                EScanScheduled.Monthly => frequencyPeriod.MonthlyFrequencyPeriod,
                EScanScheduled.Quarterly => frequencyPeriod.QuarterlyFrequencyPeriod,
                _ => frequencyPeriod.WeeklyFrequencyPeriod
            };
        }


        public TimeSpan GetScheduleScanEndTime(string endTime)
        {
            // Null, empty or unparsable input ends the window at 23:59:59.
            if (!TimeSpan.TryParse(endTime, out TimeSpan scheduleScanEndTime))
            {
                return new TimeSpan(23, 59, 59);
            }
            else if (scheduleScanEndTime.Hours == 0 && scheduleScanEndTime.Minutes == 0)
            {
                return new TimeSpan(23, 59, 59);
            }
            else
            {
                return scheduleScanEndTime;
            }
        }

        public TimeSpan GetScheduleScanStartTime(string startTime)
        {
            // Null or unparsable input starts the window at 00:00:01; a parsed "00:00" is returned
            // unchanged.
            if (!TimeSpan.TryParse(startTime, out TimeSpan scheduleScanStartTime))
            {
                return new TimeSpan(0, 0, 1);
            }
            else
            {
                return scheduleScanStartTime;
            }
        }

        /// <summary>
        /// Randomly sets the frequency period value as per type
        /// </summary>
        /// <param name="scanType">Frequency Type</param>
        /// <returns>Random Interval Value</returns>
        public int GetRandomScheduleFrequencyPeriod(EScanScheduled scanType)
        {
            int n = 0;
            // A new Random is created on every call, and GetScheduleScanFrequencyPeriod calls this
            // once per type.
            Random rnd = new Random();
            switch (scanType)
            {
                case EScanScheduled.Weekly:
                    // Random.Next has an exclusive upper bound, so weekly gives 0 to 6.
                    n = rnd.Next(0, 7);
                    break;
                case EScanScheduled.Monthly:
                    // Gives 1 to 29, and 29 is replaced with 99 on the next line.
                    n = rnd.Next(1, 30);
                    n = n == 29 ? 99 : n;
                    break;
                // Quarterly gives 1 to 89; None or any other type leaves n at 0.
                case EScanScheduled.Quarterly:
                    n = rnd.Next(1, 90);
                    break;
            }
            return n;
        }

        public EScanScheduled ParseScheduleScanFrequency(string frequency)
        {
            // Case is ignored, so "weekly" and "WEEKLY" both parse; Enum.TryParse also accepts
            // numeric strings. Null or unknown names give None.
            if (Enum.TryParse(frequency, true, out EScanScheduled scanScheduleFrequency))
            {
                return scanScheduleFrequency;
            }
            else
            {
                return EScanScheduled.None;
            }
        }
        public FrequencyType GetFrequencyTypeForAllScheduleScans(SiteConfigurationInfo siteInformation)
        {
            // siteInformation itself must be non-null; only ScanSchedules may be missing, in which
            // case all four fields start as None.
            FrequencyType frequencyType = new();
            frequencyType.DriverScanFrequency = ParseScheduleScanFrequency(siteInformation.ScanSchedules?.DriverScanFrequency);
            frequencyType.SwScanFrequency = ParseScheduleScanFrequency(siteInformation.ScanSchedules?.SwScanFrequency);
            frequencyType.HwScanFrequency = ParseScheduleScanFrequency(siteInformation.ScanSchedules?.HwScanFrequency);
            frequencyType.CommonFrequency = ParseScheduleScanFrequency(siteInformation.ScanSchedules?.Frequency);

            var scanDetails = CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult();
            // A missing stored row, a null list or a null FrequencyType falls back to "Monthly".
            var driverScanType = scanDetails?.FirstOrDefault(x => x.ScanName == EScheduleScanName.DriversDownloads.ToString())?.FrequencyType ?? EScanScheduled.Monthly.ToString();
            var hwScanType = scanDetails?.FirstOrDefault(x => x.ScanName == EScheduleScanName.HardwareScan.ToString())?.FrequencyType ?? EScanScheduled.Monthly.ToString();
            var swScanType = scanDetails?.FirstOrDefault(x => x.ScanName == EScheduleScanName.SystemOptimization.ToString())?.FrequencyType ?? EScanScheduled.Monthly.ToString();
            // The site configuration wins, and the stored value is used only when the site value
            // parsed to None. Example: site HwScanFrequency missing and stored HardwareScan row
            // Quarterly gives Quarterly. CommonFrequency has no fallback and may stay None.
            frequencyType.DriverScanFrequency = frequencyType.DriverScanFrequency == EScanScheduled.None ? ParseScheduleScanFrequency(driverScanType) : frequencyType.DriverScanFrequency;
            frequencyType.SwScanFrequency = frequencyType.SwScanFrequency == EScanScheduled.None ? ParseScheduleScanFrequency(swScanType) : frequencyType.SwScanFrequency;
            frequencyType.HwScanFrequency = frequencyType.HwScanFrequency == EScanScheduled.None ? ParseScheduleScanFrequency(hwScanType) : frequencyType.HwScanFrequency;

            return frequencyType;
        }
        public FrequencyPeriod GetScheduleScanFrequencyPeriod()
        {
            // Random defaults are drawn first so that frequency types with no stored row still get
            // a period.
            FrequencyPeriod frequencyPeriod = new();
            frequencyPeriod.WeeklyFrequencyPeriod = GetRandomScheduleFrequencyPeriod(EScanScheduled.Weekly);
            frequencyPeriod.MonthlyFrequencyPeriod = GetRandomScheduleFrequencyPeriod(EScanScheduled.Monthly);
            frequencyPeriod.QuarterlyFrequencyPeriod = GetRandomScheduleFrequencyPeriod(EScanScheduled.Quarterly);
            List<ScheduleScan> scheduleScans = CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult();
            // The list must not be null; an empty list keeps all three random values.
            if (scheduleScans.Count == 0)
                return frequencyPeriod;

            foreach (var scheduleScan in scheduleScans)
            {
                // Each stored row overwrites the period of its own frequency type, so when several
                // rows share a type the last one wins. Rows whose type parses to None or another
                // value are skipped.
                switch (ParseScheduleScanFrequency(scheduleScan.FrequencyType))
                {
                    case EScanScheduled.Monthly:
                        frequencyPeriod.MonthlyFrequencyPeriod = scheduleScan.FrequencyPeriod;
                        break;
                    case EScanScheduled.Weekly:
                        frequencyPeriod.WeeklyFrequencyPeriod = scheduleScan.FrequencyPeriod;
                        break;
                    case EScanScheduled.Quarterly:
                        frequencyPeriod.QuarterlyFrequencyPeriod = scheduleScan.FrequencyPeriod;
                        break;
                }
            }

            return frequencyPeriod;
        }
    }
}
