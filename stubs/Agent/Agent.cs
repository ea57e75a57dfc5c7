// Stand-in for the device agent (the host program that loads the plug-in): named events and internal plug-ins by interface.
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using System;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Agent
{
    /// <summary>
    /// Keeps event handlers by name and plug-ins by the interface they serve.
    /// </summary>
    public class Agent : IAgent
    {
        private readonly object _locker = new object();
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> _events = new Dictionary<string, EventHandler<EventManagerArgs>>();
        private readonly Dictionary<Type, object> _plugins = new Dictionary<Type, object>();

        /// <summary>
        /// Serves new internal plug-ins whose state is the given JSON file.
        /// </summary>
        public void AddInternalPlugins(string statePath)
        {
            CentralDataStore store = new CentralDataStore(statePath);
            AddPlugin(typeof(ICentralDataStore), store);
            AddPlugin(typeof(IScheduler), new Scheduler());
            AddPlugin(typeof(IPolicyManager), new PolicyManager(store));
            AddPlugin(typeof(IMyAccount), new MyAccount(store));
            AddPlugin(typeof(IRegistrationManager), new RegistrationManager());
        }

        /// <summary>
        /// Serves the plug-in under the given interface, in place of any earlier one.
        /// </summary>
        public void AddPlugin(Type pluginType, object plugin)
        {
            lock (_locker)
            {
                _plugins[pluginType] = plugin;
            }
        }

        /// <summary>
        /// Returns the plug-in that serves the given interface, or null.
        /// </summary>
        public object GetPlugin(Type pluginType)
        {
            lock (_locker)
            {
                return _plugins.GetValueOrDefault(pluginType);
            }
        }

        /// <summary>
        /// Adds a handler to the named event.
        /// </summary>
        public void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (_locker)
            {
                _events[eventName] = _events.GetValueOrDefault(eventName) + handler;
            }
        }

        /// <summary>
        /// Removes a handler from the named event.
        /// </summary>
        public void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (_locker)
            {
                _events[eventName] = _events.GetValueOrDefault(eventName) - handler;
            }
        }

        /// <summary>
        /// Calls every handler of the named event.
        /// </summary>
        public void RaiseEvent(string eventName, object sender, EventManagerArgs args)
        {
            EventHandler<EventManagerArgs> handlers;
            lock (_locker)
            {
                handlers = _events.GetValueOrDefault(eventName);
            }
            handlers?.Invoke(sender, args);
        }
    }
}
