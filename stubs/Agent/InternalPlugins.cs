// Stand-in for the agent's internal plug-ins: the central data store, the scheduler, the policy manager,
// my-account and registration, kept plain. Their state is one JSON file, read at start and written after each change.
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Agent
{
    /// <summary>
    /// The agent's stored state, as the JSON file holds it.
    /// </summary>
    public class AgentState
    {
        public Dictionary<string, bool> Features { get; set; } = new Dictionary<string, bool>();
        public string AccessToken { get; set; }
        public string SubClientType { get; set; }
        public InstallDetails InstallDetails { get; set; }
        public DeviceDetails DeviceDetails { get; set; }
        public RegistrationDetails RegistrationDetails { get; set; }
        public RegistrationError RegistrationError { get; set; }
        public WarrantyDetails Warranty { get; set; }
        public CustomCatalogDetails CustomCatalog { get; set; }
        public Dictionary<string, string> AppSettings { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Preferences { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> SiteConfigSettings { get; set; } = new Dictionary<string, string>();
        public List<ScheduleScan> ScheduleScans { get; set; } = new List<ScheduleScan>();
    }

    /// <summary>
    /// The central data store: every get returns a fresh copy, as a database does.
    /// </summary>
    public class CentralDataStore : ICentralDataStore
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
        private readonly object _locker = new object();
        private readonly string _path;
        private readonly AgentState _state;

        public CentralDataStore(string path)
        {
            _path = path;
            _state = JsonSerializer.Deserialize<AgentState>(File.ReadAllText(path), options);
        }

        /// <summary>
        /// Returns a copy of what the function reads from the state.
        /// </summary>
        public T Read<T>(Func<AgentState, T> read)
        {
            lock (_locker)
            {
                return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(read(_state), options), options);
            }
        }

        private Task Write(Action<AgentState> write)
        {
            lock (_locker)
            {
                write(_state);
                File.WriteAllText(_path, JsonSerializer.Serialize(_state, options));
            }
            return Task.CompletedTask;
        }

        public Task<string> GetAppSettingsValueAsync(EAppSetting setting) => Task.FromResult(Read(s => s.AppSettings.GetValueOrDefault(setting.ToString())));

        /// <summary>
        /// The notify argument is ignored here, so saving an app setting raises no event in this
        /// stub; the same holds for the notify argument of SaveWarrantyAsync.
        /// </summary>
        public Task SaveAppSettingValueAsync(EAppSetting setting, string value, bool notify = true) => Write(s => s.AppSettings[setting.ToString()] = value);

        public Task<string> GetPreferenceValueAsync(EPreference preference) => Task.FromResult(Read(s => s.Preferences.GetValueOrDefault(preference.ToString())));

        public Task SavePreferenceValueAsync(EPreference preference, string value) => Write(s => s.Preferences[preference.ToString()] = value);

        public Task SaveAllPreferencesAsync(Dictionary<EPreference, string> preferences) => Write(s =>
        {
            foreach (var preference in preferences)
            {
                s.Preferences[preference.Key.ToString()] = preference.Value;
            }
        });

        public Task DeletePreferencesAsync() => Write(s => s.Preferences.Clear());

        public Task<string> GetSiteConfigSettingValueAsync(ESiteConfigSettings setting) => Task.FromResult(Read(s => s.SiteConfigSettings.GetValueOrDefault(setting.ToString())));

        public Task SaveSiteConfigSettingValueAsync(ESiteConfigSettings setting, string value) => Write(s => s.SiteConfigSettings[setting.ToString()] = value);

        public Task DeleteSiteConfigSettingValueAsync(ESiteConfigSettings setting) => Write(s => s.SiteConfigSettings.Remove(setting.ToString()));

        public Task<List<ScheduleScan>> GetScheduleScanDetailsAsync() => Task.FromResult(Read(s => s.ScheduleScans));

        public Task SaveScheduleScanDetailsAsync(List<ScheduleScan> scheduleScans) => Write(s => s.ScheduleScans = scheduleScans);

        public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(Read(s => s.InstallDetails));

        public Task<DeviceDetails> GetDeviceDetailsAsync() => Task.FromResult(Read(s => s.DeviceDetails));

        public Task<RegistrationDetails> GetRegistrationDetailsAsync() => Task.FromResult(Read(s => s.RegistrationDetails));

        public Task SaveRegistrationErrorAsync(RegistrationError error) => Write(s => s.RegistrationError = error);

        public Task<string> GetSubClientTypeAsync() => Task.FromResult(Read(s => s.SubClientType));

        public Task<WarrantyDetails> GetWarrantyAsync() => Task.FromResult(Read(s => s.Warranty));

        public Task SaveWarrantyAsync(WarrantyDetails warrantyDetails, bool notify) => Write(s => s.Warranty = warrantyDetails);

        public Task<CustomCatalogDetails> GetCustomCatalogDetailsAsync() => Task.FromResult(Read(s => s.CustomCatalog));

        public Task UpdateCustomCatalogDetailsAsync(CustomCatalogDetails customCatalogDetails) => Write(s => s.CustomCatalog = customCatalogDetails);
    }

    /// <summary>
    /// The scheduler: records the registered jobs by name.
    /// </summary>
    public class Scheduler : IScheduler
    {
        /// <summary>
        /// The registered jobs by name.
        /// </summary>
        public Dictionary<string, SchedulerConfiguration> Jobs { get; } = new Dictionary<string, SchedulerConfiguration>();

        /// <summary>
        /// Only the configuration is kept under the job name: delayInMinutes and runNow are
        /// ignored, and nothing in this stub ever runs a registered job.
        /// </summary>
        public Task RegisterOrUpdateAsync(SchedulerConfiguration configuration, string jobName, int delayInMinutes, bool runNow)
        {
            lock (Jobs)
            {
                Jobs[jobName] = configuration;
            }
            return Task.CompletedTask;
        }

        public Task UnRegisterAsync(string jobName)
        {
            lock (Jobs)
            {
                Jobs.Remove(jobName);
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The policy manager: feature states from the state file.
    /// </summary>
    public class PolicyManager : IPolicyManager
    {
        private readonly CentralDataStore _store;

        public PolicyManager(CentralDataStore store)
        {
            _store = store;
        }

        /// <summary>
        /// The launchContext argument is ignored here, and a feature that the state file does not
        /// list reads as false.
        /// </summary>
        public Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext)
        {
            return Task.FromResult(_store.Read(s => s.Features.GetValueOrDefault(featureName.ToString())));
        }
    }

    /// <summary>
    /// My-account: the access token from the state file.
    /// </summary>
    public class MyAccount : IMyAccount
    {
        private readonly CentralDataStore _store;

        public MyAccount(CentralDataStore store)
        {
            _store = store;
        }

        public Task<string> GetAccessTokenAsync()
        {
            return Task.FromResult(_store.Read(s => s.AccessToken));
        }
    }

    /// <summary>
    /// Registration: logs the update request.
    /// </summary>
    public class RegistrationManager : IRegistrationManager
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(RegistrationManager));

        /// <summary>
        /// The contract describes sending the device's version details again, but this stub sends
        /// nothing and only writes a log line.
        /// </summary>
        public Task UpdateVersionAsync()
        {
            _logger.Info("Version update requested.");
            return Task.CompletedTask;
        }
    }
}
