// Stand-ins for the plug-ins that the Collection Manager depends on: the Data Manager (requests,
// datatype states, configuration profiles, retention, the SMI action table and collected items,
// kept in one JSON file in the data folder), Common Platform Services (SMBIOS product name and
// BIOS version read from <sysfs root>/class/dmi/id/) and the secure file store (copies each file
// into the data folder with its retention).
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common.ConfigurationProfiles;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Plugins.CommonPlatformServices.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

namespace Torritix.TechHub.Agent;

/// <summary>Where the stand-ins keep their files.</summary>
internal static class Settings
{
    public static string DataFolder => Directory.CreateDirectory(AgentInstance.Current.Settings.GetValueOrDefault("DataFolder", "data")).FullName;

    public static string SysfsRoot => AgentInstance.Current.Settings.GetValueOrDefault("SysfsRoot", "/sys");
}

/// <summary>What the Data Manager stand-in keeps in its file.</summary>
public sealed class DataManagerStore
{
    public List<CollectionRequestData> Requests { get; set; } = [];
    public Dictionary<string, DatatypeState> DatatypeStates { get; set; } = [];
    public List<ConfigurationProfile> ConfigurationProfiles { get; set; } = [];
    public int RetentionDays { get; set; } = 30;
    public List<SmiActionEntry> SmiActions { get; set; } = [];
    public List<SavedItem> CollectedItems { get; set; } = [];
}

public sealed record SmiActionEntry(string ProductName, string BiosVersion, SmiAction Action);

public sealed record SavedItem(DatatypeId DatatypeId, CollectionReason Reason, List<ClientAppId> AppIds, JObject Item);

[DtpPlugin("{2f2b6c6b-b306-4a6c-933a-71ac7ae1db30}", "Data Manager", "Stand-in: keeps the Collection Manager's data in one JSON file.")]
public sealed class DataManagerStandIn : IAgentPlugin, IDataManager, IInitializationNotificationSupport
{
    public static readonly JsonSerializerSettings JsonSettings = new()
    {
        Formatting = Formatting.Indented,
        Converters = { new StringEnumConverter(), new IdConverter() },
    };

    private readonly InitializationNotificationSupport _initialization = new();
    private string _path = "";

    public DataManagerStore Store { get; private set; } = new();

    public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo.Of(GetType());

    public void Start()
    {
        _path = Path.Combine(Settings.DataFolder, "datamanager.json");
        if (File.Exists(_path))
        {
            Store = JsonConvert.DeserializeObject<DataManagerStore>(File.ReadAllText(_path), JsonSettings)!;
        }
        _initialization.SignalInitialization();
    }

    public void Stop()
    {
    }

    public Task WaitForStartAsync(CancellationToken cancellationToken) => _initialization.WaitForStartAsync(cancellationToken);

    private T Change<T>(Func<DataManagerStore, T> change)
    {
        lock (Store)
        {
            var result = change(Store);
            File.WriteAllText(_path, JsonConvert.SerializeObject(Store, JsonSettings));
            return result;
        }
    }

    private T Read<T>(Func<DataManagerStore, T> read)
    {
        lock (Store)
        {
            return read(Store);
        }
    }

    public async IAsyncEnumerable<CollectionRequestData> LoadCollectionRequestsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var request in Read(s => s.Requests.ToList()))
        {
            yield return request;
        }
        await Task.CompletedTask;
    }

    public Task SaveCollectionRequestAsync(CollectionRequestData request, CancellationToken cancellationToken)
        => Task.FromResult(Change(s => { s.Requests.Add(request); return true; }));

    public Task DeleteCollectionRequestAsync(CollectionRequestId requestId, CancellationToken cancellationToken)
        => Task.FromResult(Change(s => s.Requests.RemoveAll(r => r.RequestId == requestId)));

    public Task<DatatypeState> LoadDatatypeStateAsync(DatatypeId datatypeId, CancellationToken cancellationToken)
        => Task.FromResult(Read(s => s.DatatypeStates.GetValueOrDefault(datatypeId.Value)));

    public Task SaveIfNotFoundDatatypeStateAsync(DatatypeId datatypeId, string name, Version version, DatatypeState state, CancellationToken cancellationToken)
        => Task.FromResult(Change(s => s.DatatypeStates.TryAdd(datatypeId.Value, state)));

    public Task<bool> UpdateDatatypeStateAsync(DatatypeId datatypeId, DatatypeState state, CancellationToken cancellationToken)
        => Task.FromResult(Change(s => s.DatatypeStates[datatypeId.Value] = state) == state);

    public Task<IEnumerable<ConfigurationProfile>> LoadConfigurationProfilesAsync(CancellationToken cancellationToken)
        => Task.FromResult<IEnumerable<ConfigurationProfile>>(Read(s => s.ConfigurationProfiles.ToList()));

    public Task<TimeSpan> GetRetentionDurationAsync() => Task.FromResult(TimeSpan.FromDays(Read(s => s.RetentionDays)));

    public Task<SmiAction> GetSmiActionAsync(string productName, string biosVersion, CancellationToken cancellationToken)
        => Task.FromResult(Read(s => s.SmiActions.FirstOrDefault(a => a.ProductName == productName && a.BiosVersion == biosVersion)?.Action ?? SmiAction.None));

    public Task SaveCollectionDatatypeAsync(DatatypeId datatypeId, IEnumerable<ItemAndAppIds<ICollectionDatatypeItem>> items, CollectionReason reason, CancellationToken cancellationToken)
    {
        var serializer = JsonSerializer.Create(JsonSettings);
        var saved = items.Select(i => new SavedItem(datatypeId, reason, i.AppIds.ToList(), JObject.FromObject(i.Item, serializer))).ToList();
        Change(s => { s.CollectedItems.AddRange(saved); return true; });
        foreach (var item in saved)
        {
            Console.WriteLine($"saved {DatatypeNameResolver.GetName(datatypeId)} ({reason}) item {item.Item["ItemId"]} = {item.Item["Value"]} for {string.Join(", ", item.AppIds)}");
        }
        return Task.CompletedTask;
    }

    /// <summary>Writes the id types as plain strings.</summary>
    private sealed class IdConverter : JsonConverter
    {
        private static readonly Type[] IdTypes = [typeof(DatatypeId), typeof(ClientAppId), typeof(ItemId), typeof(CollectionRequestId), typeof(CollectionId)];

        public override bool CanConvert(Type objectType) => IdTypes.Contains(objectType);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
            => writer.WriteValue(value?.ToString());

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var text = (string?)reader.Value;
            if (text == null)
            {
                return null;
            }
            return objectType == typeof(CollectionRequestId) || objectType == typeof(CollectionId)
                ? Activator.CreateInstance(objectType, Guid.Parse(text))
                : Activator.CreateInstance(objectType, text);
        }
    }
}

[DtpPlugin("{c073f24f-5935-4be4-a5ad-ae7233b8e554}", "Common Platform Services", "Stand-in: SMBIOS from the sysfs root.")]
public sealed class PlatformServicesStandIn : IAgentPlugin, ICommonPlatformServices
{
    public ISmBios? SmBiosInstance { get; private set; }

    public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo.Of(GetType());

    public void Start()
    {
        var folder = Path.Combine(Settings.SysfsRoot, "class", "dmi", "id");
        SmBiosInstance = File.Exists(Path.Combine(folder, "product_name")) ? new SysfsSmBios(folder) : null;
    }

    public void Stop()
    {
    }

    public IEnumerable<SupportedDataRetrievalInterface> GetSupportedInterfaces()
        => SmBiosInstance == null ? [] : [SupportedDataRetrievalInterface.SmBios];

    private sealed class SysfsSmBios(string folder) : ISmBios
    {
        public string GetSystemProductName() => Read("product_name");

        public string GetBiosVersion() => Read("bios_version");

        private string Read(string name) => File.Exists(Path.Combine(folder, name)) ? File.ReadAllText(Path.Combine(folder, name)).Trim() : "";
    }
}

[DtpPlugin("{e61d6670-ae2c-4219-b2e8-d7aca45a8efe}", "Secure File Store", "Stand-in: copies files into the data folder.")]
public sealed class SecureFileStoreStandIn : IAgentPlugin, ISecureFileStorePlugin
{
    public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo.Of(GetType());

    public void Start()
    {
    }

    public void Stop()
    {
    }

    /// <summary>Copies the file to securefiles/ID-NAME and notes until when it is kept in securefiles/retention.txt.</summary>
    public async Task StoreFileAsync(Guid secureFileId, string path, TimeSpan retention, CancellationToken cancellationToken)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Settings.DataFolder, "securefiles")).FullName;
        var copy = Path.Combine(folder, $"{secureFileId}-{Path.GetFileName(path)}");
        File.Copy(path, copy, overwrite: true);
        await File.AppendAllTextAsync(Path.Combine(folder, "retention.txt"), $"{Path.GetFileName(copy)}\t{DateTimeOffset.UtcNow + retention:O}\n", cancellationToken);
        Console.WriteLine($"stored secure file {path} as {copy}");
    }
}
