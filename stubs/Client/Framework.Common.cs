// Replaces the client framework's Torritix.Client.Framework.Common: event arguments and message types.
using System;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Arguments of an agent event; Tag carries the event's own data.
    /// </summary>
    public class EventManagerArgs : EventArgs
    {
        /// <summary>
        /// The event's data.
        /// </summary>
        public object Tag { get; set; }
    }

    /// <summary>
    /// A command sent to a plug-in.
    /// </summary>
    public class BaseCommand
    {
    }

    /// <summary>
    /// A response sent to a plug-in.
    /// </summary>
    public class MessageResponse
    {
    }
}
