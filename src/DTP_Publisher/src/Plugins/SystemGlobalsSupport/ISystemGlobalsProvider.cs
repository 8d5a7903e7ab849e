/*
 * Declares how the system-globals plug-in exposes a fixed set of machine-wide properties to other
 * plug-ins. Each value travels as JSON text paired with the .NET type to deserialize it into:
 * PropertyUpdateEvent pushes changes, and GetInitialValueAsync returns the latest value on
 * request. SupportedProperties fixes that type for each property. Receivers rebuild a value by
 * deserializing Data as Type, as the tests do.
 */
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common;

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    // Published by the System Globals Support Plugin: global properties other plug-ins can follow.
    public interface ISystemGlobalsProvider : IInitializationNotificationSupport
    {
        event EventHandler<PropertyUpdateEventArgs>? PropertyUpdateEvent;

        // The last value of the property as JSON text and its value type.
        Task<(string, Type)> GetInitialValueAsync(GlobalProperty property, CancellationToken ct);
    }

    public enum GlobalProperty
    {
        FormFactor,
        AcPowerState,
        Manufacturer,
        ServiceTag,
        MsbAcpiState,
    }

    public enum FormFactor
    {
        DESKTOP,
        LAPTOP,
        VM,
    }

    public enum Manufacturer
    {
        Other,
        Torritix,
        Cyberel,
    }

    public class PropertyUpdateEventArgs : EventArgs
    {
        public PropertyUpdateEventArgs(GlobalProperty property, string data, Type type)
        {
            Property = property;
            Data = data;
            Type = type;
        }

        public GlobalProperty Property { get; }
        public string Data { get; }
        public Type Type { get; }
    }

    public static class SupportedProperties
    {
        /// <summary>
        /// Has an entry for each of the five GlobalProperty members. For example, MsbAcpiState
        /// travels as the JSON text true with typeof(bool).
        /// </summary>
        public static IReadOnlyDictionary<GlobalProperty, Type> PropertyTypes { get; } = new Dictionary<GlobalProperty, Type>
        {
            [GlobalProperty.FormFactor] = typeof(FormFactor),
            [GlobalProperty.AcPowerState] = typeof(PowerSource.Types.PowerState),
            [GlobalProperty.Manufacturer] = typeof(Manufacturer),
            [GlobalProperty.ServiceTag] = typeof(string),
            [GlobalProperty.MsbAcpiState] = typeof(bool),
        };
    }

    public static class SystemGlobalsPluginInfo
    {
        /// <summary>
        /// The plug-in reports this value as PluginGuid, which the tests assert.
        /// </summary>
        public const string Guid = "{02c60b20-a052-4f44-b9a8-c0c42a18253f}";
    }
}
