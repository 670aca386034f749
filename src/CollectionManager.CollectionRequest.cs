using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Newtonsoft.Json;

namespace Torritix.TechHub.Instrumentation.CollectionManager;

public partial class CollectionManager
{
    /// <summary>
    /// Represents an encapsulated request for collection to the UA.
    /// </summary>
    public sealed partial class CollectionRequest : ICollectionRequest
    {
        [JsonIgnore]
        private readonly CollectionManager CollectionManager;

        private readonly CancellationTokenSource _cts = new();

        [JsonIgnore]
        public readonly ICollector Collector;

        [JsonIgnore]
        private readonly CollectionRequestData _requestData;

        [JsonIgnore]
        public readonly ICollectionDatatypeMetadata DatatypeMetadata;

        [JsonIgnore]
        private IDataManager DataManager => CollectionManager._instrumentationDm;

        [JsonIgnore]
        private Action<DatatypeId, List<ICollectionDatatypeItem>> UpdateDatatypeCache => CollectionManager._updateDatatypeCache;

        [JsonIgnore]
        private IDtpLog Log => CollectionManager._log;

        [JsonIgnore]
        private ISecureFileStorePlugin SecureFileStorePlugin =>
            CollectionManager._secureFileStore;

        [JsonIgnore]
        private readonly TimeSpan MaximumSecureFilesystemItemRetention = TimeSpan.FromDays(30); // 30 days

        /// <summary>
        /// This is added to deal with <see cref="Thread.Sleep(TimeSpan)"/> exceptions that occur when
        /// you pass in a value 1 millisecond lower than <see cref="Timeout.Infinite"/> or
        /// <see cref="Timeout.InfiniteTimeSpan"/>.
        /// </summary>
        private readonly TimeSpan MinimumCollectionInterval = TimeSpan.FromSeconds(1);

        private readonly TimeSpan MinimumCollectionDuration = TimeSpan.FromSeconds(1);

        private Task _expirationTask;

        public ClientAppId ClientAppId => _requestData.ClientAppId;
        public DatatypeId DatatypeId => _requestData.DatatypeId;
        public ItemId ItemId => _requestData.ItemId;
        public CollectionRequestId RequestId => _requestData.RequestId;
        public DateTimeOffset Received => _requestData.Received;
        public DateTimeOffset Expires => _requestData.Expires;
        public TimeSpan Interval => _requestData.Interval;
        public TimeSpan Duration => _requestData.Duration;
        public CollectionReason Reason => _requestData.Reason;

        /// <summary>
        /// Callback method provided during the request's construction that allows us to
        /// determine which of the applications connected to the Platform Channel Service
        /// could be using this collection.
        /// <para>
        /// The arguments are expected to be a datatype ID and an item ID, and the
        /// return value should be the IDs of the client apps requesting the source.
        /// </para>
        /// </summary>
        public Func<DatatypeId, ItemId, IEnumerable<ClientAppId>>? GetRequestingAppIds
        {
            get;
            set;
        }

        /// <summary>
        /// Creates a new collection request.
        /// </summary>
        /// <param name="collectionManager"></param>
        /// <param name="collectionRequest"></param>
        public CollectionRequest(
            CollectionManager collectionManager,
            CollectionRequestData collectionRequest)
        {
            CollectionManager = collectionManager;

            // GetMetadata takes care of non-null checks for the IDatatypeMetadata object.
            ICollectionDatatypeMetadata datatypeMetadata = GetMetadata(
                collectionManager,
                collectionRequest.DatatypeId);

            // ValidateReason takes care of a non-null check for the CollectionRequest.Reason enum,
            // as well as combinations of empty / zero Interval, Duration, and Reason.
            ValidateReason(datatypeMetadata, collectionRequest.Reason);

            if (collectionRequest.Reason == CollectionReason.Periodic)
            {
                // ValidateTemporalParams takes care of a non-null check for the CollectionRequest.Interval/Duration
                ValidateTemporalParams(
                    datatypeMetadata,
                    collectionRequest.Interval,
                    collectionRequest.Duration,
                    collectionManager._retentionDuration);
            }

            Collector = GetCollector(collectionManager, datatypeMetadata);

            _requestData = collectionRequest;
            DatatypeMetadata = datatypeMetadata;
        }
    }
}
