/*
 * Keeps the device's site configuration in step with the server when the commercial feature is
 * enabled. OnStartPlugin must run first, because it resolves the services and the plugin resolver
 * that every other member relies on. After a successful non-anonymous registration, a one-shot
 * ten-minute timer triggers a sync. A failed or throwing sync registers a 30-minute recurring
 * scheduler job that retries. A successful sync stops the timer and raises a saved event carrying
 * the old and new configuration. Event subscriptions and schedules are torn down on device
 * deactivation and on stop.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.Registration.Args;
using Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration
{
    [Plugin(SiteConfigurationManager.PluginId, SiteConfigurationManager.PluginName, Version = SiteConfigurationManager.PluginVersion)]
    [Descriptor(
        Description = SiteConfigurationManager.PluginDesc
    )]
    [Publisher(Name = SiteConfigurationManager.PublisherCompany, Website = SiteConfigurationManager.PublisherWebsite, Support = SiteConfigurationManager.PublisherSupport)]
    [PublishedInterface(typeof(ISiteConfigurationManager))]
    [SupportedOSPlatform("windows")]

    // Requires
    [PluginRequires(Id = "{7c9e6679-7425-40de-944b-e07fc1f90ae7}", Version = SiteConfigurationManager.PluginVersion)]
    [PluginRequires(Id = "{2cf927b4-66b1-43e0-b519-ef47cd77ab05}", Version = SiteConfigurationManager.PluginVersion)]
    [PluginRequires(Id = "{90fc112c-d4d6-48f7-8388-17bd13e16a38}", Version = SiteConfigurationManager.PluginVersion)]
    public class SiteConfigurationManager : ISiteConfigurationManager
    {
        private const string PluginName = "Site Configuration Plugin";
        private const string PluginVersion = "1.0";
        private const string PluginId = "{7520c881-24ca-4299-9aeb-c23cd5dbba5b}";
        private const string PluginDesc = "Site Configuration for Commercial.";
        private const string PublisherCompany = "Torritix Inc.";
        private const string PublisherWebsite = "https://torritix.com";
        private const string PublisherSupport = "SupportAssist Client";
        /// <summary>
        /// Host agent used for all event registration and for looking up the other internal
        /// plugins.
        /// </summary>
        private readonly IAgent _agent;
        private ISiteConfigurationService _siteConfigurationService;
        private static readonly object syncLocker = new object();
        private ITimerUtility _timerUtility;
        /// <summary>
        /// Resolved anew on every access; _pluginResolver is only assigned in OnStartPlugin, so
        /// reading this earlier throws NullReferenceException, and the as-cast yields null if the
        /// resolved plugin has another type.
        /// </summary>
        private IPolicyManager PolicyManager 
        {
            get { return _pluginResolver.GetInternalPlugin(_agent, typeof(IPolicyManager)) as IPolicyManager; }
        }
        private IScheduler Scheduler
        {
            get { return _pluginResolver.GetInternalPlugin(_agent, typeof(IScheduler)) as IScheduler; }
        }
        private ICentralDataStore CentralDataStore
        {
            get { return _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore; }
        }
        private readonly ILogger _logger = LogManager.GetLogger(typeof(SiteConfigurationManager));
        private IPluginResolver _pluginResolver;
        /// <summary>
        /// Created lazily by ScheduleTenMinuteSiteConfigurationJob and then reused; stays null if
        /// no ten-minute schedule was ever requested.
        /// </summary>
        private ITimer _siteConfigTimer;
        
        public SiteConfigurationManager(IAgent agent)
        {
            _agent = agent;
        }

        public AgentPluginInfo GetAgentPluginInfo()
        {
            return new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDesc,
                PluginApiVersion = PluginVersion,
                PluginEnabled = true
            };
        }

        public Task<EServiceType> GetServiceTypeAsync()
        {
            return Task.FromResult(EServiceType.SiteConfiguration);
        }

        [ExcludeFromCodeCoverage(Justification = "No implementation.")]
        public Task NotifyAsync(BaseCommand eventMessage)
        {
            return Task.Run(() => _logger.Debug("Need to implement"));
        }

        [ExcludeFromCodeCoverage(Justification = "No implementation.")]
        public Task NotifyAsync(MessageResponse eventMessage)
        {
            return Task.Run(() => _logger.Debug("Need to implement"));
        }

        /// <summary>
        /// When the site configuration plugin starts, subscribes to site configuration changed event which is broadcasted
        /// by device configuration when site – configuration changed.
        /// </summary>
        public void OnStartPlugin()
        {
            _logger.Info("Site Configuration Plugin Initialized");

            try
            {
                // The resolver is a process-wide singleton, so a restarted plugin gets the same
                // service instances as before.
                var serviceProvider = SiteConfigurationDependencyResolver.Instance.Register(_agent);

                _siteConfigurationService = serviceProvider.GetService<ISiteConfigurationService>();
                _timerUtility = serviceProvider.GetService<ITimerUtility>();
                _pluginResolver = serviceProvider.GetService<IPluginResolver>();

                // PolicyManager goes through _pluginResolver, so this line must come after the
                // assignment above; the call blocks until the feature state is known.
                bool isEnabled = PolicyManager.GetFeatureStateAsync(EFeatureName.Commercial, ELaunchContext.UI).GetAsyncResult();
                if (!isEnabled)
                {
                    _logger.Warning("Site Configuration is not enabled.");
                    return;
                }

                // Subscriptions are made before the pending-work check, so registration events
                // raised from here on are not missed.
                SubscribeToSiteConfigurationChanged();
                ValidateAndScheduleSiteConfiguration();
            }
            catch (Exception e)
            {
                // Any failure, including a non-numeric timestamp in
                // ValidateAndScheduleSiteConfiguration, is only logged, leaving the plugin partly
                // initialised.
                _logger.Error($"Exception occurred while initialization of Site Configuration Plugin :{e}");
            }
        }

        /// <summary>
        /// Un-Subscribe to IOTSiteConfigurationChanged event, stop the timer and detach the half-hourly
        /// job, when site configuration plugin stops. OnStartPlugin schedules again from stored state.
        /// </summary>
        public void OnStopPlugin()
        {
            UnsubscribeToSiteConfigurationChanged();
            StopSiteConfigurationTimer();
            // Only the agent handler is detached here; the scheduler entry itself is not
            // unregistered.
            _agent.UnregisterForEvent(EScheduleEventName.HalfHourlySiteConfigurationJob.ToString(), HalfHourlySiteConfigurationJob);
        }

        /// <summary>
        /// Perform Site Configuration.
        /// </summary>
        public Task<bool> SyncSiteConfigurationAsync()
        {
            bool isConfigurationUpdated = false;
            _logger.Info("Perform Site Configuration.");

            try
            {
                // Any pending half-hourly retry is dropped first so a retry run cannot register a
                // second job; the failure paths below re-create it.
                _agent.UnregisterForEvent(EScheduleEventName.HalfHourlySiteConfigurationJob.ToString(), HalfHourlySiteConfigurationJob);
                Scheduler.UnRegisterAsync(EScheduleEventName.HalfHourlySiteConfigurationJob.ToString())
                    .GetAsyncResult();

                // Snapshot taken before syncing so it can be reported as OldConfiguration in the
                // saved event.
                SiteConfigurationInfo existingConfiguration
                    = _siteConfigurationService.GetSiteConfiguration(ESiteConfigQueryOptions.SaveConfiguration | ESiteConfigQueryOptions.OverrideConfiguration);

                // If there is no stored configuration or it has no preferences, the PII value is
                // not copied and OldConfiguration is passed on as it is.
                if (existingConfiguration?.Preferences != null)
                {
                    // Assign the existing PII settings from the web Ui for site configuration object
                    existingConfiguration.Preferences.PiiSettings =
                        CentralDataStore.GetPreferenceValueAsync(EPreference.PIISettings).GetAsyncResult();
                }

                isConfigurationUpdated = _siteConfigurationService.SyncSiteConfiguration();

                if (isConfigurationUpdated)
                {
                    _logger.Info("Site configuration has been updated.");

                    // Re-read after the sync so NewConfiguration reflects what the service just
                    // stored.
                    SiteConfigurationInfo updatedConfiguration =
                        _siteConfigurationService.GetSiteConfiguration(ESiteConfigQueryOptions.SaveConfiguration |
                                         ESiteConfigQueryOptions.OverrideConfiguration);

                    // Stop the timer upon getting the site configuration success
                    StopSiteConfigurationTimer();

                    _logger.Debug("Raising SiteConfiguration Saved event.");
                    _agent.RaiseEvent(SiteConfigurationEvents.SiteConfigurationSaved.ToString(), this, new EventManagerArgs
                    {
                        Tag = new SiteConfigurationChangedEventArgs
                        {
                            OldConfiguration = existingConfiguration,
                            NewConfiguration = updatedConfiguration
                        }
                    });
                }
                else
                {
                    _logger.Warning("Site configuration could not be updated.");
                    // A false result schedules a retry every 30 minutes until some later sync
                    // succeeds.
                    CreateHalfHourlySiteConfigurationJob();
                }
            }
            catch (Exception e)
            {
                _logger.Error("An exception occurred during SiteConfiguration. " + e.Message);
                // The exception path takes the same retry route, so a throwing sync still gets
                // retried; the method itself never throws.
                CreateHalfHourlySiteConfigurationJob();
            }

            // All work is done synchronously on the caller's thread; the returned task is already
            // completed.
            return Task.FromResult(isConfigurationUpdated);
        }

        public Task<bool> IsSavedConfigurationAvailableAsync()
        {
            return Task.FromResult(_siteConfigurationService.IsSavedConfigurationAvailable());
        }

        #region Private Methods

        /// <summary>
        /// Schedule half-hourly job.
        /// </summary>
        private void CreateHalfHourlySiteConfigurationJob()
        {
            //Schedule half-hourly job
            _logger.Info("Scheduling HalfHourlySiteConfigurationJob");

            SchedulerConfiguration schedulerConfiguration = new SchedulerConfiguration
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.None,
                TimeIntervalInMinutes = 30
            };

            // Blocks until the scheduler has stored the job, so the handler below is registered
            // only after the job exists.
            Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.HalfHourlySiteConfigurationJob.ToString(), 0, false)
                .ConfigureAwait(false).GetAwaiter().GetResult();
            
            // Callers unregister this handler before calling, so at most one copy is attached.
            _agent.RegisterForEvent(EScheduleEventName.HalfHourlySiteConfigurationJob.ToString(), HalfHourlySiteConfigurationJob);
        }

        private void HalfHourlySiteConfigurationJob(object sender, EventManagerArgs e)
        {
            _logger.Info($"Event Triggered : {EScheduleEventName.HalfHourlySiteConfigurationJob}");
            // The sync unregisters this job before running, so a successful attempt ends the
            // 30-minute retries.
            SyncSiteConfigurationAsync().GetAsyncResult();
        }

        /// <summary>
        /// Subscribes to Central Data Store Events.
        /// </summary>
        private void SubscribeToSiteConfigurationChanged()
        {
            _logger.Info("Subscribe to IOT Site Configuration Changed Event.");
            _agent.RegisterForEvent(SiteConfigurationEvents.IOTSiteConfigurationChanged.ToString(), OnSiteConfigurationChanged);

            _logger.Info("Subscribe to Registration Status Changed Event.");
            _agent.RegisterForEvent(ECentralDataStoreEvents.RegistrationStatusChanged.ToString(), this.OnRegistrationStatusChanged);

            _logger.Info("Subscribe to Device Deactivated Event.");
            _agent.RegisterForEvent(ECentralDataStoreEvents.DeviceDeactivated.ToString(), this.OnDeviceDeactivated);
        }

        private void OnDeviceDeactivated(object sender, EventManagerArgs e)
        {
            _logger.Info($"Event Triggered : {ECentralDataStoreEvents.DeviceDeactivated}");
            CancelSiteConfigurationSchedule();
            UnsubscribeToSiteConfigurationChanged();
        }

        private void OnRegistrationStatusChanged(object sender, EventManagerArgs e)
        {
            _logger.Info($"Event Triggered : {ECentralDataStoreEvents.RegistrationStatusChanged}");
            // Serialises concurrent registration events so timer creation and restart cannot
            // interleave.
            lock (syncLocker)
            {
                // A Tag of any other type, or null, is logged and ignored.
                RegistrationStatusChangeInfoEventArgs registrationStatus = e.Tag as RegistrationStatusChangeInfoEventArgs;

                if (registrationStatus == null)
                {
                    _logger.Warning("Invalid argument.");
                    return;
                }

                if (!registrationStatus.IsSuccess)
                {
                    _logger.Warning("Registration Success : FALSE.");
                    return;
                }

                // Anonymous registrations succeed but never lead to a site configuration sync.
                if (registrationStatus.IsAnonymous)
                {
                    _logger.Warning("Anonymous/Unconfigured assets registration, hence no need to schedule site config job.");
                    return;
                }

                ScheduleTenMinuteSiteConfigurationJob();
            }
        }

        /// <summary>
        /// Schedule Ten Minuted job after device registration for the first time.
        /// </summary>
        private void ScheduleTenMinuteSiteConfigurationJob()
        {
            _logger.Info("Scheduling Site Configuration. Attempt will be made in 10 minutes.");

            // A repeat call stops the running timer, so the ten-minute countdown starts over
            // rather than firing twice.
            if (_siteConfigTimer == null)
                _siteConfigTimer = _timerUtility.CreateTimer();
            else
                _siteConfigTimer.Stop();

            // Removing before adding keeps exactly one handler attached no matter how often this
            // method runs.
            _siteConfigTimer.Elapsed -= OnSiteConfigTimerElapsed;
            _siteConfigTimer.Elapsed += OnSiteConfigTimerElapsed;

            // Fire this event only once. For retry, reset-device and device status change events are used.
            _siteConfigTimer.Interval = 600000d;
            _siteConfigTimer.Start();
        }
        /// <summary>
        /// Callback method for site-configuration timer.
        /// </summary>
        private void OnSiteConfigTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _logger.Debug("Site-Configuration timer tick.");

            // Detaching and stopping before the sync makes the timer one-shot even though the sync
            // can take a while.
            _siteConfigTimer.Elapsed -= OnSiteConfigTimerElapsed;
            _siteConfigTimer.Stop();
            // Perform site configuration.
            if (SyncSiteConfigurationAsync().GetAsyncResult())
                _logger.Info("Site Configuration is successful.");
            else
                _logger.Error("Failed to do site-configuration.");
        }

        /// <summary>
        /// Stop the timer.
        /// </summary>
        private void StopSiteConfigurationTimer()
        {
            _logger.Info("Stopping Site Configuration Timer.");
            // Null when no ten-minute schedule was ever created, in which case nothing needs
            // stopping.
            if (_siteConfigTimer != null)
            {
                _logger.Info("Stopping Site Configuration Timer.");
                _siteConfigTimer.Stop();
                _siteConfigTimer.Elapsed -= OnSiteConfigTimerElapsed;
            }
        }

        /// <summary>
        /// Stop the timer and cancel scheduled job.
        /// </summary>
        private void CancelSiteConfigurationSchedule()
        {
            _logger.Info("Canceling Site Configuration Schedule.");
            // Stop the site-configuration timer.
            StopSiteConfigurationTimer();

            _logger.Info("Canceling Daily Site Configuration Schedule if any.");
            // Cancel daily site configuration schedule.
            Scheduler.UnRegisterAsync(SiteConfigurationConstants.SiteConfigurationDailyScheduleName).GetAsyncResult();
        }

        /// <summary>
        /// Unsubscribe to site configuration changed events.
        /// </summary>
        private void UnsubscribeToSiteConfigurationChanged()
        {
            _logger.Info("UnSubscribe Events.");
            // Detaches all three handlers attached by SubscribeToSiteConfigurationChanged, so
            // after deactivation no further registration events schedule a sync.
            _agent.UnregisterForEvent(SiteConfigurationEvents.IOTSiteConfigurationChanged.ToString(), OnSiteConfigurationChanged);
            _agent.UnregisterForEvent(ECentralDataStoreEvents.RegistrationStatusChanged.ToString(), this.OnRegistrationStatusChanged);
            _agent.UnregisterForEvent(ECentralDataStoreEvents.DeviceDeactivated.ToString(), this.OnDeviceDeactivated);
        }

        private void OnSiteConfigurationChanged(object sender, EventManagerArgs e)
        {
            _logger.Info("Event Triggered : IotSiteConfigurationChanged");
            // Runs a sync right away on the event's thread and blocks until it finishes.
            SyncSiteConfigurationAsync().GetAsyncResult();
        }

        /// <summary>
        /// After upgrade where sitconfig feature was not available, SitConfig should get scheduled when the plugin starts.
        /// </summary>
        private void ValidateAndScheduleSiteConfiguration()
        {
            _logger.Info("Validate and Schedule Pending Site Configuration.");

            //Check if registration is done
            bool isRegistrationDone = !string.IsNullOrEmpty(CentralDataStore.GetRegistrationDetailsAsync().GetAsyncResult()?.RegistrationId);

            if (!isRegistrationDone)
            {
                _logger.Info("Registration is not done. Site-Configuration is not scheduled.");
                return;
            }
            //Check if Site Configuration is done
            string siteConfig = CentralDataStore.GetSiteConfigSettingValueAsync(ESiteConfigSettings.LastUpdated).GetAsyncResult();

            // An empty LastUpdated means no sync has ever succeeded, so the first-time ten-minute
            // timer is used.
            if (string.IsNullOrEmpty(siteConfig))
            {
                _logger.Info("Registration is complete. Site-Configuration is not done.");
                _logger.Info("Scheduling 10 minutes Site-Configuration.");
                _logger.Info("Scheduling Daily Site-Configuration Job.");

                ScheduleTenMinuteSiteConfigurationJob();
                return;
            }

            string registrationTimeStamp = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.LastSuccessfulRegistrationTimeStamp).GetAsyncResult();

            // Both values are parsed as Int64 timestamps; for example LastUpdated 100 and
            // registration 200 means the last sync predates the latest registration, so a retry
            // job is set up. Non-numeric text throws FormatException.
            if (string.IsNullOrEmpty(registrationTimeStamp) == false && Convert.ToInt64(siteConfig) < Convert.ToInt64(registrationTimeStamp))
            {
                // The old handler and job are removed first so
                // CreateHalfHourlySiteConfigurationJob does not attach a duplicate.
                _agent.UnregisterForEvent(EScheduleEventName.HalfHourlySiteConfigurationJob.ToString(), HalfHourlySiteConfigurationJob);
                Scheduler.UnRegisterAsync(EScheduleEventName.HalfHourlySiteConfigurationJob.ToString()).GetAsyncResult();

                CreateHalfHourlySiteConfigurationJob();
                return;
            }

            //for other cases no job has been scheduled
            _logger.Info("Site-Configuration is already done. No job has been scheduled.");
        }

        #endregion
    }
}
