/*
 * Runs full syncs against a site configuration server started in-process, which serves site files
 * named by service tag from a temporary folder and signs its replies with an RSA key. Each test
 * gets its own folder with a copy of the sample site file from the constructor, starts the server
 * through Serve, drives the manager through the harness, and checks the stored sections, the saved
 * events and the error codes. Dispose stops the server when one was started and deletes the
 * folder. Failure cases break one input each: the device state, the access token, the service tag
 * or the signing key.
 */
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration.Tests
{
    /// <summary>
    /// Syncs against the server replacement, started in-process on the endPoints.json address with
    /// a sites folder of the test's own.
    /// </summary>
    [Collection(AgentCollection.Name)]
    public sealed class SyncTests : IDisposable
    {
        /// <summary>
        /// Names the sample site file; syncs with the default state find it, while the tag UNKNOWN
        /// gets an empty response.
        /// </summary>
        private const string ServiceTag = "7XK2Q93";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets a fresh temporary
        /// folder; one test rewrites its site file here.
        /// </summary>
        private readonly string _sitesFolder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Null until Serve runs, hence the null-conditional dispose.
        /// </summary>
        private SiteConfigurationServer.SiteConfigurationServer _server;

        public SyncTests()
        {
            // Copied rather than served from the build output, so the deactivation test can edit
            // its copy without changing the shared sample.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "sites", ServiceTag + ".json"), Path.Combine(_sitesFolder, ServiceTag + ".json"));
        }

        public void Dispose()
        {
            _server?.Dispose();
            // Recursive delete removes the copied site file along with the folder.
            Directory.Delete(_sitesFolder, true);
        }

        /// <summary>
        /// With no key, loads the private key file shipped with the tests; replies signed with it
        /// pass checksum validation, while a freshly generated key makes validation fail.
        /// </summary>
        private void Serve(RSA signingKey = null)
        {
            if (signingKey == null)
            {
                signingKey = RSA.Create();
                signingKey.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SupportAssist.key")));
            }
            string url = SiteConfigurationDependencyResolver.Configuration["SATDSiteConfigurationServiceUrl"];
            _server = new SiteConfigurationServer.SiteConfigurationServer(new Uri(url).GetLeftPart(UriPartial.Authority) + "/", _sitesFolder, signingKey);
            _server.Start();
        }

        [Fact]
        public void Sync_StoresEverySection_AndRaisesSaved()
        {
            using var harness = new AgentHarness();
            Serve();

            // Default state is registered and never synced, and the correct key is in use, so the
            // sync succeeds.
            Assert.True(harness.Manager.SyncSiteConfigurationAsync().GetAsyncResult());

            var preferences = harness.Store.Read(s => s.Preferences);
            Assert.Equal("true", preferences[nameof(EPreference.KeepUpdated)]);
            Assert.Equal("TOKEN", preferences[nameof(EPreference.PIISettings)]);
            // Values are stored as strings whose casing differs by source: "true" for KeepUpdated,
            // "False" for RunBackgroundScan.
            Assert.Equal("False", preferences[nameof(EPreference.RunBackgroundScan)]);
            Assert.Equal("22:00:00", preferences[nameof(EPreference.ScheduleDriverInstallStartTime)]);
            var schedules = harness.Store.Read(s => s.ScheduleScans);
            Assert.Equal(3, schedules.Count);
            Assert.Equal("Weekly", schedules.Find(x => x.ScanName == nameof(EScheduleScanName.SystemOptimization)).FrequencyType);
            Assert.Equal("Monthly", schedules.Find(x => x.ScanName == nameof(EScheduleScanName.HardwareScan)).FrequencyType);
            Assert.Equal("Quarterly", schedules.Find(x => x.ScanName == nameof(EScheduleScanName.DriversDownloads)).FrequencyType);
            // All three schedules share one start and end time.
            Assert.All(schedules, x => Assert.Equal(("09:00:00", "17:30:00"), (x.StartTime, x.EndTime)));
            Assert.True(harness.Store.Read(s => s.Warranty.IsElevated));
            Assert.NotNull(harness.Store.Read(s => s.SiteConfigSettings.GetValueOrDefault(nameof(ESiteConfigSettings.LastUpdated))));
            // Exactly one saved event; its old configuration is null because nothing was stored
            // before this first sync.
            var saved = Assert.Single(harness.Saved);
            Assert.Null(saved.OldConfiguration);
            Assert.Equal("TOKEN", saved.NewConfiguration.Preferences.PiiSettings);
            // A successful sync leaves the half-hourly job unregistered.
            Assert.False(harness.HalfHourlyJobRegistered);
        }

        [Fact]
        public void SavedConfigurationAvailable_OnlyAfterASync()
        {
            using var harness = new AgentHarness();
            Serve();

            Assert.False(harness.Manager.IsSavedConfigurationAvailableAsync().GetAsyncResult());
            harness.Manager.SyncSiteConfigurationAsync().GetAsyncResult();
            Assert.True(harness.Manager.IsSavedConfigurationAvailableAsync().GetAsyncResult());
        }

        [Fact]
        public void ReadBack_GivesNullBeforeASync_OneSectionAlone_ThenEverySection()
        {
            using var harness = new AgentHarness();
            Serve();

            // Nothing is stored before a sync, so reading every section gives null.
            Assert.Null(harness.Service.GetSiteConfiguration(ESiteConfigQueryOptions.All));
            harness.Manager.SyncSiteConfigurationAsync().GetAsyncResult();
            // Cleared so the reads below do not rely on what the sync cached.
            harness.ClearCache();

            var configuration = harness.Service.GetSiteConfiguration(ESiteConfigQueryOptions.ScanSchedules);
            var schedules = harness.Store.Read(s => s.ScheduleScans);
            // The frequency periods are drawn at random during the sync, so the expected strings
            // are read back from the store.
            string PeriodOf(EScheduleScanName scanName) => schedules.Find(x => x.ScanName == scanName.ToString()).FrequencyPeriod.ToString();
            Assert.Equal(PeriodOf(EScheduleScanName.SystemOptimization), configuration.ScanSchedules.SwScanFrequency);
            Assert.Equal(PeriodOf(EScheduleScanName.HardwareScan), configuration.ScanSchedules.HwScanFrequency);
            Assert.Equal(PeriodOf(EScheduleScanName.DriversDownloads), configuration.ScanSchedules.DriverScanFrequency);
            Assert.Equal(("09:00:00", "17:30:00"), (configuration.ScanSchedules.StartTime, configuration.ScanSchedules.EndTime));
            Assert.Equal("true", configuration.ScanSchedules.EnableBackgroundScan);
            // Asking for ScanSchedules alone leaves the other sections null.
            Assert.Null(configuration.Preferences);
            Assert.Null(configuration.Active);

            var whole = harness.Service.GetSiteConfiguration(ESiteConfigQueryOptions.All);
            Assert.Equal("TOKEN", whole.Preferences.PiiSettings);
            Assert.True(whole.Active);
            Assert.Equal("false", whole.SoftwareOptimization.RemoveVirusAndMalware);
        }

        /// <summary>
        /// Each case pairs a label with the error code its sync must end in; the theory's state
        /// edit and key choice act on the label.
        /// </summary>
        public static IEnumerable<object[]> Failures => new[]
        {
            new object[] { "no device details", SiteConfigurationErrorCodes.ServiceTagNotAvailable },
            new object[] { "no service tag", SiteConfigurationErrorCodes.ServiceTagNotAvailable },
            new object[] { "no access token", SiteConfigurationErrorCodes.JwtNotAvailable },
            new object[] { "unknown device", SiteConfigurationErrorCodes.EmptyServerResponse },
            new object[] { "foreign signature", SiteConfigurationErrorCodes.ChecksumValidationFailed },
        };

        [Theory]
        [MemberData(nameof(Failures))]
        public void Sync_Fails_WithItsErrorCode_AndRegistersTheHalfHourlyJob(string failure, SiteConfigurationErrorCodes errorCode)
        {
            using var harness = new AgentHarness(state =>
            {
                if (failure == "no device details")
                {
                    // Missing device details and a missing service tag both end in
                    // ServiceTagNotAvailable.
                    state["deviceDetails"] = null;
                }
                if (failure == "no service tag")
                {
                    state["deviceDetails"]["serviceTag"] = null;
                }
                if (failure == "no access token")
                {
                    state["accessToken"] = null;
                }
                if (failure == "unknown device")
                {
                    state["deviceDetails"]["serviceTag"] = "UNKNOWN";
                }
            });
            // A new 2048-bit key signs replies that the client cannot validate.
            Serve(failure == "foreign signature" ? RSA.Create(2048) : null);

            Assert.False(harness.Manager.SyncSiteConfigurationAsync().GetAsyncResult());

            // Only the last recorded error is checked; any earlier codes are not.
            Assert.Equal(errorCode, harness.Errors[^1]);
            Assert.True(harness.HalfHourlyJobRegistered);
            Assert.Empty(harness.Saved);
            // A failed sync stores nothing, so no saved configuration is reported either.
            Assert.False(harness.Manager.IsSavedConfigurationAvailableAsync().GetAsyncResult());
        }

        [Fact]
        public void Sync_OfADeactivatedSite_DeletesThePreferences_AndSavesTheRegistrationError()
        {
            string sitePath = Path.Combine(_sitesFolder, ServiceTag + ".json");
            // Marks the copied site inactive before the server starts, so the server serves the
            // edited file.
            JsonNode site = JsonNode.Parse(File.ReadAllText(sitePath));
            site["active"] = false;
            File.WriteAllText(sitePath, site.ToJsonString());
            // Seeds a preference so its deletion can be seen.
            using var harness = new AgentHarness(state => state["preferences"]["KeepUpdated"] = "true");
            Serve();

            Assert.True(harness.Manager.SyncSiteConfigurationAsync().GetAsyncResult());

            // An inactive site clears the preferences, records DEACTIVATED as the registration
            // error and stores Active as "False", yet the sync still reports success.
            Assert.Empty(harness.Store.Read(s => s.Preferences));
            Assert.Equal("DEACTIVATED", harness.Store.Read(s => s.RegistrationError.ErrorCode));
            Assert.Equal("False", harness.Store.Read(s => s.SiteConfigSettings[nameof(ESiteConfigSettings.Active)]));
        }
    }
}
