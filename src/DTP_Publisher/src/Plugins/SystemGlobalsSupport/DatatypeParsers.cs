/*
 * Turns serialized datatype items into values for global properties. Each method here carries a
 * PropertyParser attribute that names the property, the datatype class and the item id it reads.
 * The class constructor finds these methods by reflection and files them by datatype. When data
 * for that datatype arrives, the matching item's SerializedBlob is passed in and parsed with the
 * datatype's generated Parser. One field or a derived enum is returned, boxed as object, and that
 * value is then serialized to JSON and published as the property's new value.
 */
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Datatypes;

namespace Torritix.TechHub.Plugins
{
    public partial class SystemGlobalsSupport
    {
        [PropertyParser(GlobalProperty.FormFactor, typeof(SystemInformation), itemId: "System")]
        private object ParseSystemInformationForFormFactor(Sdk.Common.PluginInterfaces.IDatatypeItem data)
        {
            var payload = SystemInformation.Parser.ParseFrom(data.SerializedBlob);

            // A virtual-machine chassis is checked first and settles the result, since Vm is in
            // neither chassis list.
            if (SystemInformation.Types.SystemChassisType.Vm == payload.ChassisType)
            {
                return FormFactor.VM;
            }

            // The laptop list is checked before the desktop list. The two lists share no member,
            // so this order only matters if they are edited to overlap.
            if (_laptopChassisTypes.Contains(payload.ChassisType))
            {
                return FormFactor.LAPTOP;
            }

            if (_desktopChassisTypes.Contains(payload.ChassisType))
            {
                return FormFactor.DESKTOP;
            }

            // Any chassis value caught by none of the three checks, such as a newly added enum
            // member, is logged and reported as desktop rather than causing a failure. Unspecified
            // and Unknown never reach here because the desktop list already holds them.
            _log.Warning($"Unknown chassis type {payload.ChassisType} - Treating it as {FormFactor.DESKTOP}");
            return FormFactor.DESKTOP;
        }

        [PropertyParser(GlobalProperty.AcPowerState, typeof(PowerSource), itemId: "AdapterPlug")]
        private object ParsePowerSourceForPowerState(Sdk.Common.PluginInterfaces.IDatatypeItem data)
        {
            // Only the State field is returned, and its runtime type becomes the Type published
            // with the property.
            return PowerSource.Parser.ParseFrom(data.SerializedBlob).State;
        }

        [PropertyParser(GlobalProperty.Manufacturer, typeof(SystemInformation), itemId: "System")]
        private object ParseSystemInformationForManufacturer(Sdk.Common.PluginInterfaces.IDatatypeItem data)
        {
            var payload = SystemInformation.Parser.ParseFrom(data.SerializedBlob);

            // Uppercasing with the invariant culture and comparing ordinally makes the prefix test
            // case-insensitive and independent of the machine's locale. A lower- or mixed-case
            // vendor string therefore maps to the same enum value. Anything else, including an
            // empty string, gives Other.
            var manufacturerUpper = payload.Manufacturer.ToUpperInvariant();

            if (manufacturerUpper.StartsWith("TORRITIX", System.StringComparison.Ordinal))
            {
                return Manufacturer.Torritix;
            }
            if (manufacturerUpper.StartsWith("CYBEREL", System.StringComparison.Ordinal))
            {
                return Manufacturer.Cyberel;
            }

            return Manufacturer.Other;
        }

        [PropertyParser(GlobalProperty.ServiceTag, typeof(SystemInformation), itemId: "System")]
        private object ParseSystemInformationForServiceTag(Sdk.Common.PluginInterfaces.IDatatypeItem data)
        {
            var payload = SystemInformation.Parser.ParseFrom(data.SerializedBlob);
            // The raw service tag string is published as is, with no trimming or case change.
            return payload.ServiceTag;
        }

        [PropertyParser(GlobalProperty.MsbAcpiState, typeof(ModernStandbySupportStatus), itemId: "MsbAcpiEnabled")]
        private object ParseModernStandbySupportStatusForMsbAcpiState(Sdk.Common.PluginInterfaces.IDatatypeItem data)
        {
            var payload = ModernStandbySupportStatus.Parser.ParseFrom(data.SerializedBlob);
            return payload.MsbAcpiEnabled;
        }
    }
}
