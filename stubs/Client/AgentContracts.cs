// Replaces the client's Torritix.SupportAssist.Client.AgentContracts: the contracts of the plug-in and of the agent's internal plug-ins.
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Client.DomainModel;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.AgentContracts
{
    /// <summary>
    /// What the agent shows of a plug-in.
    /// </summary>
    public class AgentPluginInfo
    {
        /// <summary>
        /// The plug-in's name.
        /// </summary>
        public string PluginName { get; set; }

        /// <summary>
        /// The plug-in's id.
        /// </summary>
        public Guid PluginGuid { get; set; }

        /// <summary>
        /// The plug-in's version.
        /// </summary>
        public string PluginVersion { get; set; }

        /// <summary>
        /// The plug-in's description.
        /// </summary>
        public string PluginDescription { get; set; }

        /// <summary>
        /// The version of the agent's API that the plug-in uses.
        /// </summary>
        public string PluginApiVersion { get; set; }

        /// <summary>
        /// Whether the plug-in is enabled.
        /// </summary>
        public bool PluginEnabled { get; set; }
    }

    /// <summary>
    /// The site-configuration plug-in as the agent calls it.
    /// </summary>
    public interface ISiteConfigurationManager
    {
        /// <summary>
        /// Returns the plug-in's info.
        /// </summary>
        AgentPluginInfo GetAgentPluginInfo();

        /// <summary>
        /// Returns the service that the plug-in offers.
        /// </summary>
        Task<EServiceType> GetServiceTypeAsync();

        /// <summary>
        /// Hands a command to the plug-in.
        /// </summary>
        Task NotifyAsync(BaseCommand eventMessage);

        /// <summary>
        /// Hands a response to the plug-in.
        /// </summary>
        Task NotifyAsync(MessageResponse eventMessage);

        /// <summary>
        /// Starts the plug-in.
        /// </summary>
        void OnStartPlugin();

        /// <summary>
        /// Stops the plug-in.
        /// </summary>
        void OnStopPlugin();

        /// <summary>
        /// Fetches, checks and stores the site configuration.
        /// </summary>
        Task<bool> SyncSiteConfigurationAsync();

        /// <summary>
        /// Tells whether a synced configuration is stored.
        /// </summary>
        Task<bool> IsSavedConfigurationAvailableAsync();
    }

    /// <summary>
    /// The agent's data store.
    /// </summary>
    public interface ICentralDataStore
    {
        /// <summary>
        /// Returns an app setting, or null.
        /// </summary>
        Task<string> GetAppSettingsValueAsync(EAppSetting setting);

        /// <summary>
        /// Saves an app setting.
        /// </summary>
        Task SaveAppSettingValueAsync(EAppSetting setting, string value, bool notify = true);

        /// <summary>
        /// Returns a preference, or null.
        /// </summary>
        Task<string> GetPreferenceValueAsync(EPreference preference);

        /// <summary>
        /// Saves a preference.
        /// </summary>
        Task SavePreferenceValueAsync(EPreference preference, string value);

        /// <summary>
        /// Saves every given preference.
        /// </summary>
        Task SaveAllPreferencesAsync(Dictionary<EPreference, string> preferences);

        /// <summary>
        /// Deletes every preference.
        /// </summary>
        Task DeletePreferencesAsync();

        /// <summary>
        /// Returns a site-configuration setting, or null.
        /// </summary>
        Task<string> GetSiteConfigSettingValueAsync(ESiteConfigSettings setting);

        /// <summary>
        /// Saves a site-configuration setting.
        /// </summary>
        Task SaveSiteConfigSettingValueAsync(ESiteConfigSettings setting, string value);

        /// <summary>
        /// Deletes a site-configuration setting.
        /// </summary>
        Task DeleteSiteConfigSettingValueAsync(ESiteConfigSettings setting);

        /// <summary>
        /// Returns the stored scan schedules, empty when there are none.
        /// </summary>
        Task<List<ScheduleScan>> GetScheduleScanDetailsAsync();

        /// <summary>
        /// Replaces the stored scan schedules.
        /// </summary>
        Task SaveScheduleScanDetailsAsync(List<ScheduleScan> scheduleScans);

        /// <summary>
        /// Returns the install details.
        /// </summary>
        Task<InstallDetails> GetInstallDetailsAsync();

        /// <summary>
        /// Returns the device details.
        /// </summary>
        Task<DeviceDetails> GetDeviceDetailsAsync();

        /// <summary>
        /// Returns the registration details.
        /// </summary>
        Task<RegistrationDetails> GetRegistrationDetailsAsync();

        /// <summary>
        /// Saves a registration error.
        /// </summary>
        Task SaveRegistrationErrorAsync(RegistrationError error);

        /// <summary>
        /// Returns the sub-client type.
        /// </summary>
        Task<string> GetSubClientTypeAsync();

        /// <summary>
        /// Returns the warranty details, or null.
        /// </summary>
        Task<WarrantyDetails> GetWarrantyAsync();

        /// <summary>
        /// Saves the warranty details.
        /// </summary>
        Task SaveWarrantyAsync(WarrantyDetails warrantyDetails, bool notify);

        /// <summary>
        /// Returns the custom catalog details, or null.
        /// </summary>
        Task<CustomCatalogDetails> GetCustomCatalogDetailsAsync();

        /// <summary>
        /// Saves the custom catalog details.
        /// </summary>
        Task UpdateCustomCatalogDetailsAsync(CustomCatalogDetails customCatalogDetails);
    }

    /// <summary>
    /// The agent's policies.
    /// </summary>
    public interface IPolicyManager
    {
        /// <summary>
        /// Tells whether a feature is on.
        /// </summary>
        Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext);
    }

    /// <summary>
    /// The agent's job scheduler.
    /// </summary>
    public interface IScheduler
    {
        /// <summary>
        /// Registers a job, or updates the job of that name.
        /// </summary>
        Task RegisterOrUpdateAsync(SchedulerConfiguration configuration, string jobName, int delayInMinutes, bool runNow);

        /// <summary>
        /// Removes the job of that name.
        /// </summary>
        Task UnRegisterAsync(string jobName);
    }

    /// <summary>
    /// The user's account.
    /// </summary>
    public interface IMyAccount
    {
        /// <summary>
        /// Returns the access token, or null.
        /// </summary>
        Task<string> GetAccessTokenAsync();
    }

    /// <summary>
    /// The device's registration.
    /// </summary>
    public interface IRegistrationManager
    {
        /// <summary>
        /// Sends the device's version details again.
        /// </summary>
        Task UpdateVersionAsync();
    }
}
