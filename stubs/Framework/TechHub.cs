// Stand-in for the TechHub SDK types around the Collection Manager: collector and item
// interfaces, datatype metadata and the datatype classes, the Data Manager, secure file store
// and Common Platform Services interfaces, configuration profiles and small helpers. Only the
// members that src/ and the stand-ins call are here.
using System.Collections.Concurrent;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.ConfigurationProfiles;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.BaseClasses;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Common
{
    public enum UserRole { Normal, Admin }
}

namespace Torritix.TechHub.Common.ConfigurationProfiles
{
    public enum ProfileState { Inactive, Active }

    /// <summary>A named set of datatypes to collect while the profile is active.</summary>
    public sealed record ConfigurationProfile(Guid ProfileId, string ProfileName, ProfileState State, List<DatatypeId> DatatypeIds);
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class EventHandlerExtensions
    {
        /// <summary>Calls every handler in turn; one that throws does not stop the others.</summary>
        public static Task SafeInvokeAsync<T>(this EventHandler<T> handler, object sender, T args)
        {
            foreach (var single in handler.GetInvocationList().Cast<EventHandler<T>>())
            {
                try
                {
                    single(sender, args);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError($"An event handler failed: {e}");
                }
            }
            return Task.CompletedTask;
        }
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    /// <summary>Names the datatypes whose classes have been created.</summary>
    public static class DatatypeNameResolver
    {
        private static readonly ConcurrentDictionary<DatatypeId, string> Names = new();

        public static void Register(DatatypeId datatypeId, string name) => Names[datatypeId] = name;

        public static string GetName(DatatypeId datatypeId) => Names.TryGetValue(datatypeId, out var name) ? name : datatypeId.ToString();

        public static string GetNameAndId(DatatypeId datatypeId) => $"{GetName(datatypeId)} {datatypeId}";
    }
}

namespace Torritix.TechHub.Metadata
{
    public enum CollectionTrigger { OnDemand, TimeDriven, EventDriven, LongCooked }

    public interface ICollectionDatatypeMetadata : IDatatypeMetadata
    {
        Version Version { get; }
        CollectionTrigger Trigger { get; }
        DatatypeState DefaultState { get; }
        TimeSpan DefaultCollectionInterval { get; }
        TimeSpan ShortestCollectionInterval { get; }
        Guid PluginId { get; }
        Version PluginVersion { get; }
    }

    /// <summary>A datatype's metadata; the owning collector fills in its plug-in ID and version.</summary>
    public sealed record DatatypeMetadata(
        DatatypeId DatatypeId,
        string Name,
        CollectionTrigger Trigger,
        DatatypeState DefaultState,
        TimeSpan DefaultCollectionInterval,
        TimeSpan ShortestCollectionInterval) : ICollectionDatatypeMetadata
    {
        public Version Version { get; init; } = new(1, 0);
        public Guid PluginId { get; init; }
        public Version PluginVersion { get; init; } = new(1, 0);
    }
}

namespace Torritix.TechHub.Datatypes
{
    /// <summary>A datatype class: it carries its metadata and makes its name known.</summary>
    public abstract class Datatype
    {
        protected Datatype(string id, string name, CollectionTrigger trigger = CollectionTrigger.OnDemand,
            DatatypeState defaultState = DatatypeState.Inactive, int defaultIntervalSeconds = 0, int shortestIntervalSeconds = 0)
        {
            Metadata = new DatatypeMetadata(new DatatypeId(id), name, trigger, defaultState,
                TimeSpan.FromSeconds(defaultIntervalSeconds), TimeSpan.FromSeconds(shortestIntervalSeconds));
            DatatypeNameResolver.Register(Metadata.DatatypeId, name);
        }

        public DatatypeMetadata Metadata { get; }
    }

    public sealed class BatteryStaticData() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0001}", "Battery Static Data");
    public sealed class FanData() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0002}", "Fan Data", CollectionTrigger.TimeDriven, DatatypeState.Inactive, 5, 2);
    public sealed class EpsaLog() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0003}", "EPSA Log", CollectionTrigger.EventDriven, DatatypeState.Active);
    public sealed class BatteryDynamicData() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0004}", "Battery Dynamic Data", CollectionTrigger.LongCooked, DatatypeState.Active, 3, 1);
    public sealed class ThermalInfo() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0005}", "Thermal Info");
    public sealed class BatteryAnalyticsData() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0006}", "Battery Analytics Data");
    public sealed class BiosLedBiosLog() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0007}", "BIOS LED BIOS Log");
    public sealed class CableInfo() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0008}", "Cable Info");
    public sealed class ChargerDynamicInfo() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0009}", "Charger Dynamic Info");
    public sealed class ChargerStaticInfo() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0010}", "Charger Static Info");
    public sealed class PowerBiosLog() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0011}", "Power BIOS Log");
    public sealed class ProgressBiosLog() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0012}", "Progress BIOS Log");
    public sealed class ThermalBiosLog() : Datatype("{5a0f7c71-0c53-4a43-9a43-1d0b6f1c0013}", "Thermal BIOS Log");
}

namespace Torritix.TechHub.Common.PluginInterfaces.Instrumentation
{
    /// <summary>
    /// Why a collection is made. TimeDriven is Periodic; EventDriven and EventTriggered are Event.
    /// </summary>
    public enum CollectionReason
    {
        OnDemand = 1,
        Periodic = 2,
        TimeDriven = Periodic,
        Event = 3,
        EventDriven = Event,
        EventTriggered = Event,
    }

    /// <summary>One collected item of a datatype.</summary>
    public interface ICollectionDatatypeItem
    {
        ItemId ItemId { get; }
        CollectionId? CollectionId { get; set; }
        Guid PluginId { get; set; }
        Version? PluginVersion { get; set; }
        TimeSpan? Interval { get; set; }
    }

    /// <summary>An item that points to files to keep in the secure file store.</summary>
    public interface ISecureFilesystemItemProvider
    {
        IEnumerable<(Guid SecureFileId, string Path)> SecureFilesystemItems { get; }
    }

    public sealed class DatatypeValueChangedArg(DatatypeId datatypeId, ItemId itemId) : EventArgs
    {
        public DatatypeId DatatypeId { get; } = datatypeId;
        public ItemId ItemId { get; } = itemId;
    }

    /// <summary>A plug-in that collects the datatypes it owns.</summary>
    public interface ICollector : IAgentPlugin, IMetadataProvider<ICollectionDatatypeMetadata>
    {
        event EventHandler<DatatypeValueChangedArg> DatatypeValueChanged;

        IEnumerable<DatatypeId> GetSupportedDatatypes();

        List<ICollectionDatatypeItem> CollectData(DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken);

        Task OnActivateAsync(DatatypeId datatypeId, CancellationToken cancellationToken);

        Task OnDeactivateAsync(DatatypeId datatypeId, CancellationToken cancellationToken);
    }

    /// <summary>A client's request for collection, as clients see it.</summary>
    public interface ICollectionRequest
    {
        ClientAppId ClientAppId { get; }
        DatatypeId DatatypeId { get; }
        ItemId ItemId { get; }
        CollectionRequestId RequestId { get; }
        DateTimeOffset Received { get; }
        DateTimeOffset Expires { get; }
        TimeSpan Interval { get; }
        TimeSpan Duration { get; }
        CollectionReason Reason { get; }
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
    /// <summary>
    /// The data of a collection request. One made with interval and duration is Periodic; it
    /// expires its duration after it was received, never when the duration is infinite.
    /// </summary>
    public sealed class CollectionRequestData
    {
        public CollectionRequestData()
        {
        }

        public CollectionRequestData(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, TimeSpan interval, TimeSpan duration)
            : this(clientAppId, datatypeId, itemId, CollectionReason.Periodic)
        {
            Interval = interval;
            Duration = duration;
            Expires = duration == Timeout.InfiniteTimeSpan || duration == TimeSpan.MaxValue ? DateTimeOffset.MaxValue : Received + duration;
        }

        public CollectionRequestData(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CollectionReason reason)
        {
            ClientAppId = clientAppId;
            DatatypeId = datatypeId;
            ItemId = itemId;
            Reason = reason;
            Expires = Received;
        }

        public ClientAppId ClientAppId { get; init; } = null!;
        public DatatypeId DatatypeId { get; init; } = null!;
        public ItemId ItemId { get; init; } = ItemId.All;
        public CollectionRequestId RequestId { get; init; } = CollectionRequestId.New();
        public DateTimeOffset Received { get; init; } = DateTimeOffset.UtcNow;
        public DateTimeOffset Expires { get; init; }
        public TimeSpan Interval { get; init; }
        public TimeSpan Duration { get; init; }
        public CollectionReason Reason { get; init; }
    }

    /// <summary>A collected item and the client apps it is collected for.</summary>
    public sealed record ItemAndAppIds<T>(T Item, IEnumerable<ClientAppId> AppIds);
}

namespace Torritix.TechHub.DataManager.Interfaces
{
    /// <summary>What to do with the restricted datatypes on a machine, by SMBIOS.</summary>
    public enum SmiAction { None, Throttle, Block }

    /// <summary>The store of requests, states, profiles, settings and collected items.</summary>
    public interface IDataManager
    {
        IAsyncEnumerable<CollectionRequestData> LoadCollectionRequestsAsync(CancellationToken cancellationToken);
        Task SaveCollectionRequestAsync(CollectionRequestData request, CancellationToken cancellationToken);
        Task DeleteCollectionRequestAsync(CollectionRequestId requestId, CancellationToken cancellationToken);
        Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken cancellationToken);
        Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState state, CancellationToken cancellationToken);
        Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, CancellationToken cancellationToken);
        Task<IEnumerable<ConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken cancellationToken);
        Task<TimeSpan> GetRetentionDurationAsync();
        Task<SmiAction> GetSmiActionAsync(string productName, string biosVersion, CancellationToken cancellationToken);
        Task SaveCollectionDatatypeAsync(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> items, CollectionReason reason, CancellationToken cancellationToken);
    }

    /// <summary>Keeps files that collected items point to.</summary>
    public interface ISecureFileStorePlugin
    {
        Task StoreFileAsync(Guid secureFileId, string path, TimeSpan retention, CancellationToken cancellationToken);
    }
}

namespace Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces
{
    public enum SupportedDataRetrievalInterface { SmBios, WMI, CIM }

    public interface ISmBios
    {
        string GetSystemProductName();
        string GetBiosVersion();
    }

    /// <summary>Platform services: SMBIOS and the data retrieval interfaces of this machine.</summary>
    public interface ICommonPlatformServices
    {
        ISmBios? SmBiosInstance { get; }
        IEnumerable<SupportedDataRetrievalInterface> GetSupportedInterfaces();
    }
}
