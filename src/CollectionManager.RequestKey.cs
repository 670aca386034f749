using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Instrumentation.CollectionManager;

public partial class CollectionManager
{
    /// <summary>
    /// The datatype and item that requests are kept and scheduled under; two keys with the same
    /// datatype and item are equal.
    /// </summary>
    public sealed record RequestKey(DatatypeId DatatypeId, ItemId ItemId)
    {
        public RequestKey(CollectionRequest request)
            : this(request.DatatypeId, request.ItemId)
        {
        }

        public override string ToString() => $"{DatatypeId}|{ItemId}";
    }
}
