// Stands in for the TechHub agent SDK: the metadata that identifies each datatype.
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Datatypes
{
    internal sealed record CollectionDatatypeMetadata(DatatypeId DatatypeId) : ICollectionDatatypeMetadata;

    public partial class SystemInformation : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new CollectionDatatypeMetadata(new DatatypeId(Descriptor.Name));
    }

    public partial class PowerSource : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new CollectionDatatypeMetadata(new DatatypeId(Descriptor.Name));
    }

    public partial class ModernStandbySupportStatus : IMetadataProvider<ICollectionDatatypeMetadata>
    {
        public ICollectionDatatypeMetadata Metadata => new CollectionDatatypeMetadata(new DatatypeId(Descriptor.Name));
    }
}
