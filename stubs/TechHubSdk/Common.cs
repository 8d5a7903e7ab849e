// Stands in for the TechHub agent SDK: the agent's plug-in contracts and common utilities.
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute : Attribute
    {
        public DtpPluginAttribute(string id, string name, string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string? Id { get; set; }
        public string? Version { get; set; }
        public bool AllowDynamicResolving { get; set; }
    }
}

namespace Torritix.TechHub.Common.PluginInterfaces
{
    public interface IAgent
    {
        IPluginManager PluginManager { get; }
    }

    public interface IPluginManager
    {
        event EventHandler<PluginsStartedEventArgs> PluginsStarted;
    }

    public class PluginsStartedEventArgs : EventArgs
    {
        public PluginsStartedEventArgs(IEnumerable<object> changedPlugins) => ChangedPlugins = changedPlugins;
        public IEnumerable<object> ChangedPlugins { get; }
    }

    public interface IAgentPlugin
    {
        void OnStartPlugin();
        void OnStopPlugin();
        AgentPluginInfo GetAgentPluginInfo();
    }

    public class AgentPluginInfo
    {
        public string? PluginName { get; init; }
        public string? PluginGuid { get; init; }
        public string? PluginVersion { get; init; }
        public string? PluginApiVersion { get; init; }
        public string? PluginDescription { get; init; }
        public bool PluginEnabled { get; init; }
    }

    public enum DatatypeState
    {
        Uninitialized,
        DatatypeNotFound,
        HasValidSnapshot,
    }

    public class DatatypeStateChangedEventArgs : EventArgs
    {
        public DatatypeStateChangedEventArgs(DatatypeId datatypeId, DatatypeState oldState, DatatypeState newState)
        {
            DatatypeId = datatypeId;
            OldState = oldState;
            NewState = newState;
        }

        public DatatypeId DatatypeId { get; }
        public DatatypeState OldState { get; }
        public DatatypeState NewState { get; }
    }
}

namespace Torritix.TechHub.Common.Utilities
{
    public static class EnumExtensions
    {
        public static bool IsValid<T>(this T value) where T : struct, Enum => Enum.IsDefined(value);

        public static T Validate<T>(this T value) where T : struct, Enum
            => value.IsValid() ? value : throw new ArgumentOutOfRangeException(nameof(value), value, $"Not a {typeof(T).Name}");
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class EventHandlerExtensions
    {
        public static void SafeInvoke<T>(this EventHandler<T>? handler, object sender, T args)
        {
            foreach (var each in handler?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    ((EventHandler<T>)each)(sender, args);
                }
                catch
                {
                    // One handler's failure does not keep the others from being called.
                }
            }
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    public static class DatatypeNameResolver
    {
        public static string GetName(DatatypeId datatypeId) => datatypeId.Name;
    }
}
