/*
 * Gives each test a started site-configuration plug-in on the one process-wide agent, fed from its
 * own copy of the seed state. The constructor copies agent.json, lets the test edit the copy,
 * loads internal plug-ins from it, hooks two recorders to the error and saved events, starts the
 * manager and empties the service cache. Dispose stops the manager, unhooks the recorders and
 * deletes the copy. The other members reach the agent's internal plug-ins, and the manager's and
 * service's private fields by reflection.
 */
using Torritix.Client.Framework.Common;
using Torritix.SupportAssist.Agent;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.SiteConfiguration.Args;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Timers;
using Xunit;

namespace Torritix.SupportAssist.Client.Plugin.SiteConfiguration.Tests
{
    /// <summary>
    /// The plug-in's resolver is one per process, so every test that starts the plug-in shares one
    /// agent and runs alone.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class AgentCollection
    {
        public const string Name = "agent";
    }

    /// <summary>
    /// The shared agent with new internal plug-ins over an edited copy of the seed state, and a
    /// started plug-in whose events are recorded.
    /// </summary>
    public sealed class AgentHarness : IDisposable
    {
        public static readonly Agent.Agent SharedAgent = new Agent.Agent();
        /// <summary>
        /// Path.GetTempFileName creates an empty file as the harness is built; the constructor
        /// overwrites it with the edited state and Dispose deletes it.
        /// </summary>
        private readonly string _statePath = Path.GetTempFileName();

        public AgentHarness(Action<JsonNode> editState = null)
        {
            // The seed beside the test binaries is only read; each harness edits its own parsed
            // tree, so tests never see each other's edits.
            JsonNode state = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "agent.json")));
            editState?.Invoke(state);
            File.WriteAllText(_statePath, state.ToJsonString());
            SharedAgent.AddInternalPlugins(_statePath);
            // The recorders are hooked before OnStartPlugin, so errors or saves raised while the
            // plug-in starts are captured too.
            SharedAgent.RegisterForEvent(SiteConfigurationEvents.SiteConfigurationError.ToString(), OnError);
            SharedAgent.RegisterForEvent(SiteConfigurationEvents.SiteConfigurationSaved.ToString(), OnSaved);
            Manager = new SiteConfigurationManager(SharedAgent);
            Manager.OnStartPlugin();
            // Runs after start, so the test begins with nothing cached by earlier tests in the
            // process.
            ClearCache();
        }

        public SiteConfigurationManager Manager { get; }

        public ISiteConfigurationService Service =>
            SiteConfigurationDependencyResolver.Instance.ServiceProvider.GetService<ISiteConfigurationService>();

        public CentralDataStore Store => (CentralDataStore)SharedAgent.GetPlugin(typeof(ICentralDataStore));

        public Scheduler Scheduler => (Scheduler)SharedAgent.GetPlugin(typeof(IScheduler));

        public List<SiteConfigurationErrorCodes> Errors { get; } = new List<SiteConfigurationErrorCodes>();

        public List<SiteConfigurationChangedEventArgs> Saved { get; } = new List<SiteConfigurationChangedEventArgs>();

        /// <summary>
        /// Reads the manager's private timer by field name; if that field is renamed, GetField
        /// returns null and this throws NullReferenceException.
        /// </summary>
        public Timer SiteConfigTimer =>
            (Timer)typeof(SiteConfigurationManager).GetField("_siteConfigTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Manager);

        public bool HalfHourlyJobRegistered => Scheduler.Jobs.ContainsKey(EScheduleEventName.HalfHourlySiteConfigurationJob.ToString());

        /// <summary>
        /// The service's cache lives as long as the process, as after a restart of the agent it is empty.
        /// </summary>
        public void ClearCache()
        {
            typeof(SiteConfigurationService).GetField("_siteConfigurationCache", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(Service, null);
        }

        public void Raise(string eventName, object tag = null)
        {
            SharedAgent.RaiseEvent(eventName, SharedAgent, new EventManagerArgs { Tag = tag });
        }

        public void Dispose()
        {
            // The handlers must come off the shared agent, or a later harness's events would also
            // land in this one's lists.
            Manager.OnStopPlugin();
            SharedAgent.UnregisterForEvent(SiteConfigurationEvents.SiteConfigurationError.ToString(), OnError);
            SharedAgent.UnregisterForEvent(SiteConfigurationEvents.SiteConfigurationSaved.ToString(), OnSaved);
            File.Delete(_statePath);
        }

        private void OnError(object sender, EventManagerArgs e)
        {
            // Only the error code is kept; an error event whose Tag is not
            // SiteConfigurationErrorEventArgs makes this cast throw inside the handler.
            Errors.Add(((SiteConfigurationErrorEventArgs)e.Tag).SiteConfigurationErrorCode);
        }

        private void OnSaved(object sender, EventManagerArgs e)
        {
            Saved.Add((SiteConfigurationChangedEventArgs)e.Tag);
        }
    }
}
