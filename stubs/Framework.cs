// Stands in for the client agent's framework assembly: the event arguments, the plug-in info,
// the plug-in annotations and the agent interface.
using System;

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// Arguments of an event that the agent carries between plug-ins
    /// </summary>
    public class EventManagerArgs : EventArgs
    {
    }

    /// <summary>
    /// What a plug-in tells the agent about itself
    /// </summary>
    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public bool PluginEnabled { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }
        public string Name { get; }
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type interfaceType)
        {
            InterfaceType = interfaceType;
        }

        public Type InterfaceType { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }
        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    using Torritix.Client.Framework.Common;

    /// <summary>
    /// The agent as its plug-ins see it
    /// </summary>
    public interface IAgent
    {
        void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);

        void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler);

        void RaiseEvent(string eventName, object sender, EventManagerArgs args);

        /// <summary>
        /// Gets the loaded plug-in that implements the given type, null if none does
        /// </summary>
        object GetPlugin(Type pluginType);
    }
}
