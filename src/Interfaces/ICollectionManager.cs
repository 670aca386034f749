using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;

namespace Torritix.TechHub.Instrumentation.CollectionManager.Interfaces
{
    /// <summary>
    /// What client apps use of the Collection Manager: requests for collection, on-demand
    /// collection, their requests, datatype states, restrictions and metadata.
    /// </summary>
    public interface ICollectionManager : IDatatypeRestrictions, IDatatypeStateManagement, IMetadataAggregator<ICollectionDatatypeMetadata>
    {
        /// <summary>Validates, stores and schedules a request; returns its ID.</summary>
        Task<CollectionRequestId> RegisterCollectionRequestAsync(CollectionRequestData collectionRequest, CancellationToken cancellationToken);

        /// <summary>Takes a client's requests for a datatype (and item) out of the scheduler.</summary>
        Task CancelClientRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken);

        /// <summary>Collects a datatype at once and returns its items; a call too soon after the last gets the last items.</summary>
        Task<List<ICollectionDatatypeItem>> CollectDatatypeAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken);

        /// <summary>A client's request for a datatype and item.</summary>
        Task<ICollectionRequest> GetClientRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken);

        /// <summary>All of a client's requests.</summary>
        Task<List<ICollectionRequest>> GetAllClientRequestsAsync(ClientAppId clientAppId, CancellationToken cancellationToken);
    }

    /// <summary>The datatypes that this machine does not collect.</summary>
    public interface IDatatypeRestrictions
    {
        Task<DatatypeRestrictions> GetCurrentDatatypeRestrictionsAsync(CancellationToken ct);
    }

    /// <summary>Datatype states, and their changes.</summary>
    public interface IDatatypeStateManagement
    {
        event EventHandler<DatatypeStateChangedEventArgs>? DatatypeStateChanged;

        Task SetDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, UserRole role, CancellationToken cancellationToken);
    }

    public sealed record DatatypeRestrictions(IReadOnlyCollection<DatatypeId> ThrottledDatatypes, IReadOnlyCollection<DatatypeId> BlockedDatatypes);

    public sealed class DatatypeStateChangedEventArgs(DatatypeId datatypeId, DatatypeState previousState, DatatypeState newState) : EventArgs
    {
        public DatatypeId DatatypeId { get; } = datatypeId;
        public DatatypeState PreviousState { get; } = previousState;
        public DatatypeState NewState { get; } = newState;
    }
}
