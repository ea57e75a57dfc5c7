// Replaces the client's Torritix.SupportAssist.Client.ServiceRegistry: finds the agent's internal plug-ins.
using Torritix.Client.Framework.Interfaces;
using System;

namespace Torritix.SupportAssist.Client.ServiceRegistry
{
    /// <summary>
    /// Finds the agent's internal plug-ins.
    /// </summary>
    public interface IPluginResolver
    {
        /// <summary>
        /// Returns the agent's internal plug-in that serves the given interface, or null.
        /// </summary>
        object GetInternalPlugin(IAgent agent, Type pluginType);
    }

    /// <summary>
    /// Asks the agent for its internal plug-ins.
    /// </summary>
    public class PluginResolver : IPluginResolver
    {
        /// <summary>
        /// Returns the agent's internal plug-in that serves the given interface, or null.
        /// </summary>
        public object GetInternalPlugin(IAgent agent, Type pluginType)
        {
            return agent.GetPlugin(pluginType);
        }
    }
}
