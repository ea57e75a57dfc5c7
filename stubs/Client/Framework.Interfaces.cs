// Replaces the client framework's Torritix.Client.Framework.Interfaces: the agent's contract as the plug-in calls it.
using Torritix.Client.Framework.Common;
using System;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>
    /// The agent that loads the plug-ins: named events and its internal plug-ins.
    /// </summary>
    public interface IAgent
    {
        /// <summary>
        /// Adds a handler to the named event.
        /// </summary>
        void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);

        /// <summary>
        /// Removes a handler from the named event.
        /// </summary>
        void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);

        /// <summary>
        /// Calls every handler of the named event.
        /// </summary>
        void RaiseEvent(string eventName, object sender, EventManagerArgs args);

        /// <summary>
        /// Returns the internal plug-in that serves the given interface, or null.
        /// </summary>
        object GetPlugin(Type pluginType);
    }
}
