// Replaces the client framework's Torritix.Client.Framework.Common.Annotations: the attributes that describe a plug-in.
using System;

namespace Torritix.Client.Framework.Common.Annotations
{
    /// <summary>
    /// Names a plug-in by id and name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// The plug-in's id.
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// The plug-in's name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// The plug-in's version.
        /// </summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// Describes a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptorAttribute : Attribute
    {
        /// <summary>
        /// The plug-in's description.
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// Names a plug-in's publisher.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PublisherAttribute : Attribute
    {
        /// <summary>
        /// The publisher's name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The publisher's website.
        /// </summary>
        public string Website { get; set; }

        /// <summary>
        /// The publisher's support.
        /// </summary>
        public string Support { get; set; }
    }

    /// <summary>
    /// Names the interface under which the agent publishes a plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type interfaceType)
        {
            InterfaceType = interfaceType;
        }

        /// <summary>
        /// The published interface.
        /// </summary>
        public Type InterfaceType { get; }
    }

    /// <summary>
    /// Names a plug-in that this plug-in needs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        /// <summary>
        /// The needed plug-in's id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The needed plug-in's version.
        /// </summary>
        public string Version { get; set; }
    }
}
