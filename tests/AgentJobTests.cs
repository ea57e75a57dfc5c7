/*
 * Drives the site configuration manager through a harness built for each test, whose optional
 * callback edits the JSON state before start-up, and checks which jobs the manager sets up and
 * which errors it reports. Each test builds the harness, may raise agent events by name, then
 * inspects the collected errors, whether the half-hourly job was registered and the state of the
 * site configuration timer. The state edits choose the start-up path: Commercial feature off, not
 * registered, never synced, or synced before or after the last registration. No server answers
 * here, so any sync that starts ends in errors.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.DomainModel.Registration.Args;
using System;
using System.Reflection;
using System.Text.Json.Nodes;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration.Tests
{
    /// <summary>
    /// The jobs that the agent starts, through the stand-in agent and no server.
    /// </summary>
    [Collection(AgentCollection.Name)]
    public class AgentJobTests
    {
        /// <summary>
        /// Event name raised by several tests; nameof turns the member into its name as a string,
        /// so it follows a rename.
        /// </summary>
        private const string IotChanged = nameof(SiteConfigurationEvents.IOTSiteConfigurationChanged);

        /// <summary>
        /// State edit that puts the last sync ("100") before the last registration ("200"); only
        /// their order matters to these tests, and it makes start-up register the half-hourly job
        /// instead of the timer.
        /// </summary>
        private static void SyncOlderThanRegistration(JsonNode state)
        {
            state["siteConfigSettings"]["LastUpdated"] = "100";
            state["appSettings"]["LastSuccessfulRegistrationTimeStamp"] = "200";
        }

        [Fact]
        public void Load_GivesThePluginsInfo()
        {
            using var harness = new AgentHarness();

            var info = harness.Manager.GetAgentPluginInfo();
            Assert.Equal("Site Configuration Plugin", info.PluginName);
            Assert.Equal("1.0", info.PluginVersion);
            Assert.Equal(new Guid("7520c881-24ca-4299-9aeb-c23cd5dbba5b"), info.PluginGuid);
            Assert.Equal(EServiceType.SiteConfiguration, harness.Manager.GetServiceTypeAsync().GetAsyncResult());
        }

        [Fact]
        public void Start_WithCommercialOff_SubscribesToNothing()
        {
            // With the Commercial flag false, the later event must leave no errors, which shows
            // nothing was subscribed; neither the timer nor the job is set up.
            using var harness = new AgentHarness(state => state["features"]["Commercial"] = false);

            harness.Raise(IotChanged);

            Assert.Empty(harness.Errors);
            Assert.False(harness.HalfHourlyJobRegistered);
            Assert.Null(harness.SiteConfigTimer);
        }

        [Fact]
        public void Start_WhenNotRegistered_SchedulesNothing()
        {
            // Clearing registrationDetails leaves the device unregistered, so start-up creates no
            // timer and registers no job.
            using var harness = new AgentHarness(state => state["registrationDetails"] = null);

            Assert.Null(harness.SiteConfigTimer);
            Assert.False(harness.HalfHourlyJobRegistered);
        }

        [Fact]
        public void Start_WhenRegisteredAndNeverSynced_StartsTheTenMinuteTimer()
        {
            using var harness = new AgentHarness();

            // Default state is registered with no sync record, so start-up uses the timer: 600000
            // ms is 600 s, ten minutes.
            Assert.True(harness.SiteConfigTimer.Enabled);
            Assert.Equal(600000d, harness.SiteConfigTimer.Interval);
            Assert.False(harness.HalfHourlyJobRegistered);
        }

        [Fact]
        public void Start_WhenLastSyncIsOlderThanLastRegistration_RegistersTheHalfHourlyJob()
        {
            using var harness = new AgentHarness(SyncOlderThanRegistration);

            Assert.True(harness.HalfHourlyJobRegistered);
            Assert.Null(harness.SiteConfigTimer);
        }

        [Fact]
        public void Start_AfterASyncNewerThanTheLastRegistration_SchedulesNothing()
        {
            using var harness = new AgentHarness(state =>
            {
                // A sync at 300 comes after the registration at 200, so the stored configuration
                // counts as current and nothing is scheduled.
                state["siteConfigSettings"]["LastUpdated"] = "300";
                state["appSettings"]["LastSuccessfulRegistrationTimeStamp"] = "200";
            });

            Assert.Null(harness.SiteConfigTimer);
            Assert.False(harness.HalfHourlyJobRegistered);
        }

        /// <summary>
        /// Both events start the same sync; with no server the certificate install fails first and
        /// the empty response follows, in that order, and the half-hourly job stays registered.
        /// </summary>
        [Theory]
        [InlineData(nameof(SiteConfigurationEvents.IOTSiteConfigurationChanged))]
        [InlineData(nameof(EScheduleEventName.HalfHourlySiteConfigurationJob))]
        public void Event_StartsASync_ThatFailsWithNoServer(string eventName)
        {
            using var harness = new AgentHarness(SyncOlderThanRegistration);

            harness.Raise(eventName);

            Assert.Equal(new[] { SiteConfigurationErrorCodes.FailedToInstallCertificate, SiteConfigurationErrorCodes.EmptyServerResponse }, harness.Errors);
            Assert.True(harness.HalfHourlyJobRegistered);
        }

        [Fact]
        public void RegistrationChanged_StartsTheTenMinuteTimer_WhoseTickSyncs()
        {
            using var harness = new AgentHarness(state => state["registrationDetails"] = null);

            // A successful, non-anonymous registration change starts the ten-minute timer even
            // though the device began unregistered.
            harness.Raise(nameof(ECentralDataStoreEvents.RegistrationStatusChanged), new RegistrationStatusChangeInfoEventArgs { IsSuccess = true });
            Assert.True(harness.SiteConfigTimer.Enabled);

            // The elapsed handler is private, so it is called by reflection with null sender and
            // args instead of waiting ten minutes; renaming it breaks this test. The tick stops
            // the timer, runs a sync that fails with an empty response and registers the
            // half-hourly job.
            typeof(SiteConfigurationManager).GetMethod("OnSiteConfigTimerElapsed", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(harness.Manager, new object[] { null, null });

            Assert.False(harness.SiteConfigTimer.Enabled);
            Assert.Contains(SiteConfigurationErrorCodes.EmptyServerResponse, harness.Errors);
            Assert.True(harness.HalfHourlyJobRegistered);
        }

        /// <summary>
        /// Covers a failed registration and a successful but anonymous one; neither creates the
        /// timer.
        /// </summary>
        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void RegistrationChanged_FailedOrAnonymous_SchedulesNothing(bool isSuccess, bool isAnonymous)
        {
            using var harness = new AgentHarness(state => state["registrationDetails"] = null);

            harness.Raise(nameof(ECentralDataStoreEvents.RegistrationStatusChanged),
                new RegistrationStatusChangeInfoEventArgs { IsSuccess = isSuccess, IsAnonymous = isAnonymous });

            Assert.Null(harness.SiteConfigTimer);
        }

        [Fact]
        public void DeviceDeactivated_StopsTheTimer_DropsTheDailyJob_AndUnsubscribes()
        {
            using var harness = new AgentHarness();
            // Seeds a daily job so deactivation can be seen removing it; the key must match the
            // name the manager uses.
            harness.Scheduler.Jobs["SiteConfigurationDailyJob"] = new SchedulerConfiguration();

            harness.Raise(nameof(ECentralDataStoreEvents.DeviceDeactivated));
            // Raised after deactivation to prove unsubscription: a handler still attached would
            // start a sync and add errors.
            harness.Raise(IotChanged);

            // The timer created at start-up is disabled by deactivation, not discarded.
            Assert.False(harness.SiteConfigTimer.Enabled);
            Assert.Empty(harness.Scheduler.Jobs);
            Assert.Empty(harness.Errors);
        }

        [Fact]
        public void Stop_Unsubscribes()
        {
            using var harness = new AgentHarness();

            // After stop, the event must leave no errors, so its handler was removed.
            harness.Manager.OnStopPlugin();
            harness.Raise(IotChanged);

            Assert.Empty(harness.Errors);
        }
    }
}
