// Stands in for the TechHub agent SDK: the client framework types the plug-in names.
namespace Torritix.Client.Framework.Common
{
    public abstract class DebugExProperty
    {
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute : Attribute
    {
        public PublishedInterfaceAttribute(Type type)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DependencyKnownTypesAttribute : Attribute
    {
        public DependencyKnownTypesAttribute(params Type[] types)
        {
        }
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IMarshalableDisposable : IDisposable
    {
    }
}
