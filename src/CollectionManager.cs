/*
 * Declares the collection manager plugin: its identity, the plugins it depends on and the
 * ICollectionManager interface it publishes. Its shared helpers gather collector plugins from two
 * sources. Plugins that have just started are combined with loaded collectors found through the
 * agent's plugin manager, proxy plugins are left out, and duplicates by plugin ID are dropped. A
 * small record holds the three IDs that identify a collection request.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;

using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Extensions;

using Torritix.TechHub.DataManager.Interfaces;

using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;

using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Common.Utilities.Concurrency;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Metadata;
using JsonException = System.Text.Json.JsonException;

namespace Torritix.TechHub.Instrumentation.CollectionManager
{
    /// <summary>
    /// This plugin handles collection of data from all sub-agents. This is done to provide a single point of access
    /// for the API services to get datatypes.
    /// </summary>
    [DtpPlugin("{a7036587-de7b-46a5-a946-647c1916408d}",
        "Collection Manager Plugin",
        "Handles routing and scheduling collection requests. This lives in the "
                    + "Instrumentation sub-agent and is exposed to UA.")]
    [DtpPublisher]
    [PluginRequires(Id = "{2f2b6c6b-b306-4a6c-933a-71ac7ae1db30}",
        Version = "2.2.2.7456",
        AllowDynamicResolving = true)]
    [PluginRequires(Id = "{c073f24f-5935-4be4-a5ad-ae7233b8e554}",
        Version = "2.2.2.7456",
        AllowDynamicResolving = true)]
    [PluginRequires(Id = "{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}",
    Version = "1.0.0.0",
    AllowDynamicResolving = false)]
    [PublishedInterface(typeof(ICollectionManager))]
    [DependencyKnownTypes(typeof(IDataManager), typeof(ISecureFileStorePlugin))]
    public sealed partial class CollectionManager
        : BaseMetadataAggregator<ICollector, ICollectionDatatypeMetadata>,
            IAgentPlugin, IFrameworkPlugin, ICollectionManager
    {
        /// <summary>
        /// Newly started plugins come before registry plugins in the concatenation, and Distinct
        /// keeps the first item it sees per ID, so a newly started instance wins over the
        /// registry's copy.
        /// </summary>
        internal static List<ICollector> GetCollectorPluginsFromRegistry(IEnumerable<IFrameworkPlugin> newlyStarted)
        {
            // The current agent is cast to IPluginManagerExposer; if it does not implement that
            // interface, the cast throws InvalidCastException.
            var pluginManager = ((IPluginManagerExposer)AgentInstance.Current).PluginManager;
            // Only plugins that are already loaded are considered, and user-process proxies are
            // excluded, so only in-process collectors are returned from the registry.
            var registryCollectors = pluginManager
                .FindPluginsByType(typeof(ICollector), PluginResolution.LoadedOnly)
                .Where(p => p is not IUserProcessProxy);

            // For example, newly started [A with id1] and registry [A' with id1, B with id2] give
            // [A, B]. Either Cast throws InvalidCastException if an item lacks the target
            // interface.
            return
                GetPluginIdCheck(
                    newlyStarted
                        .Concat(registryCollectors)
                        .Cast<IAgentPlugin>())
                    .Cast<ICollector>()
                    .ToList();
        }

        /// <summary>
        /// Sourced from the existing implementation for DataManagerCore to enumerate out all Ids of
        /// IAgentPlugin types.
        /// </summary>
        /// <param name="allPlugins">The plugins to filter.</param>
        /// <returns>The plugins, with duplicate plugin IDs removed.</returns>
        internal static IEnumerable<IAgentPlugin> GetPluginIdCheck(IEnumerable<IAgentPlugin> allPlugins)
            => allPlugins.Distinct(new PluginIdComparer());

        /// <summary>
        /// The values that identify a collection request: the client app, the datatype and the item.
        /// </summary>
        private record CollectionRequestArguments(ClientAppId ClientAppId, DatatypeId DatatypeId, ItemId ItemId);

        private readonly IDtpLog _log = new DtpLog(nameof(CollectionManager));

        /// <summary>The client app that event-driven collections are saved for.</summary>
        private readonly ClientAppId _eventAppId = new("CollectionManager.Event");

        /// <summary>The client app of the default requests of active long-cooked datatypes.</summary>
        private readonly ClientAppId _defaultAppId = new("CollectionManager.Default");

        private CancellationTokenSource _tokenSource = null!;
        private InitializationNotificationSupport _notificationSupport = null!;
        private Scheduler? _scheduler;
        private bool _schedulerInitialized;

        private IDataManager? _instrumentationDm;
        private ICommonPlatformServices? _cps;
        private ISecureFileStorePlugin? _secureFileStore;
        private DatatypeCollectionRestrictions _datatypeCollectionRestrictions = null!;
        private TimeSpan _retentionDuration;

        /// <summary>Guards each datatype's state: collections read it, state changes write it.</summary>
        private readonly KeyedReaderWriterLock<DatatypeId> _datatypeStatesAccess = new();

        /// <summary>Whether the default request of each datatype is in the scheduler.</summary>
        private readonly ConcurrentDictionary<DatatypeId, bool> _defaultsSubmitted = new();

        /// <summary>When each client last collected each datatype and item on demand.</summary>
        private readonly ConcurrentDictionary<CollectionRequestArguments, DateTimeOffset> _collectionDateTimeMap = new();

        /// <summary>The last items collected of each datatype, kept by <see cref="_updateDatatypeCache"/>.</summary>
        private readonly ConcurrentDictionary<DatatypeId, List<ICollectionDatatypeItem>> _datatypeCache = new();

        private readonly Action<DatatypeId, List<ICollectionDatatypeItem>> _updateDatatypeCache;

        /// <summary>Value changes that came before the scheduler was up, to replay after.</summary>
        private readonly Lazy<List<(object Sender, DatatypeValueChangedArg Args)>> _earlyDatatypeValueChangedEvents = new();

        public CollectionManager()
        {
            _updateDatatypeCache = (datatypeId, items) => _datatypeCache[datatypeId] = items;
        }
    }
}
