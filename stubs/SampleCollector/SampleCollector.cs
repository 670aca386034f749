// Stand-in for a collector plug-in: a sample collector that owns four datatypes, one per trigger,
// and collects each from the files of its own folder under the sysfs root, one item per file. The
// event-driven one raises DatatypeValueChanged when one of its files changes and hands its files on
// as secure filesystem items; once activated, it reports its files as changed.
using System.Collections.Concurrent;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Plugins.SampleCollector;

[DtpPlugin("{0b3c5a52-7d1e-4a53-8f6c-2f41d5a6c001}", "Sample Collector", "Collects four datatypes from files under the sysfs root.")]
public sealed class SampleCollector : ICollector
{
    private readonly Dictionary<DatatypeId, (ICollectionDatatypeMetadata Metadata, string Folder)> _datatypes = [];
    private readonly ConcurrentDictionary<DatatypeId, bool> _active = new();
    private FileSystemWatcher? _watcher;

    public SampleCollector()
    {
        var info = AgentPluginInfo.Of(GetType());
        foreach (var (datatype, folder) in new (Datatype, string)[]
                 {
                     (new BatteryStaticData(), "class/power_supply/BAT0"),
                     (new FanData(), "class/hwmon/hwmon0"),
                     (new EpsaLog(), "firmware/epsa"),
                     (new BatteryDynamicData(), "class/power_supply/AC"),
                 })
        {
            var metadata = datatype.Metadata with { PluginId = info.PluginGuid, PluginVersion = info.PluginVersion };
            _datatypes[metadata.DatatypeId] = (metadata, folder);
        }
    }

    public event EventHandler<DatatypeValueChangedArg>? DatatypeValueChanged;

    /// <summary>The datatypes that the Collection Manager has activated and not deactivated since.</summary>
    public IEnumerable<DatatypeId> ActiveDatatypes => _active.Where(a => a.Value).Select(a => a.Key);

    private static string SysfsRoot => AgentInstance.Current.Settings.GetValueOrDefault("SysfsRoot", "/sys");

    private string FolderOf(DatatypeId datatypeId) => Path.Combine(SysfsRoot, _datatypes[datatypeId].Folder);

    public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo.Of(GetType());

    public IEnumerable<ICollectionDatatypeMetadata> GetDatatypeMetadata() => _datatypes.Values.Select(d => d.Metadata);

    public IEnumerable<DatatypeId> GetSupportedDatatypes() => _datatypes.Keys;

    /// <summary>Watches the event-driven datatype's folder, when there is one.</summary>
    public void Start()
    {
        var eventDriven = _datatypes.Values.Single(d => d.Metadata.Trigger == CollectionTrigger.EventDriven).Metadata.DatatypeId;
        var folder = FolderOf(eventDriven);
        if (!Directory.Exists(folder))
        {
            return;
        }

        _watcher = new FileSystemWatcher(folder) { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size };
        FileSystemEventHandler changed = (_, e) => DatatypeValueChanged?.Invoke(this, new DatatypeValueChangedArg(eventDriven, new ItemId(e.Name!)));
        _watcher.Created += changed;
        _watcher.Changed += changed;
        _watcher.EnableRaisingEvents = true;
    }

    public void Stop() => _watcher?.Dispose();

    /// <summary>One item per regular file of the datatype's folder: all of them, or the one the item ID names.</summary>
    public List<ICollectionDatatypeItem> CollectData(DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken)
    {
        var folder = FolderOf(datatypeId);
        if (!Directory.Exists(folder))
        {
            return [];
        }

        var secure = _datatypes[datatypeId].Metadata.Trigger == CollectionTrigger.EventDriven;
        var items = new List<ICollectionDatatypeItem>();
        foreach (var path in Directory.EnumerateFiles(folder).Where(p => itemId.IsAll || Path.GetFileName(p) == itemId.Value).Order())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                items.Add(new SampleItem(new ItemId(Path.GetFileName(path)), File.ReadAllText(path).Trim(), secure ? path : null));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file that cannot be read gives no item.
            }
        }
        return items;
    }

    /// <summary>Once activated, the event-driven datatype reports each of its files as changed, so that they are collected.</summary>
    public Task OnActivateAsync(DatatypeId datatypeId, CancellationToken cancellationToken)
    {
        _active[datatypeId] = true;
        if (_datatypes[datatypeId].Metadata.Trigger == CollectionTrigger.EventDriven && Directory.Exists(FolderOf(datatypeId)))
        {
            foreach (var path in Directory.EnumerateFiles(FolderOf(datatypeId)))
            {
                DatatypeValueChanged?.Invoke(this, new DatatypeValueChangedArg(datatypeId, new ItemId(Path.GetFileName(path))));
            }
        }
        return Task.CompletedTask;
    }

    public Task OnDeactivateAsync(DatatypeId datatypeId, CancellationToken cancellationToken)
    {
        _active[datatypeId] = false;
        return Task.CompletedTask;
    }
}

/// <summary>The value of one file; a secure file path makes the file one to keep in the secure file store.</summary>
public sealed class SampleItem(ItemId itemId, string value, string? secureFilePath) : ICollectionDatatypeItem, ISecureFilesystemItemProvider
{
    public ItemId ItemId { get; } = itemId;
    public string Value { get; } = value;
    public CollectionId? CollectionId { get; set; }
    public Guid PluginId { get; set; }
    public Version? PluginVersion { get; set; }
    public TimeSpan? Interval { get; set; }

    public IEnumerable<(Guid SecureFileId, string Path)> SecureFilesystemItems
        => secureFilePath == null ? [] : [(Guid.NewGuid(), secureFilePath)];
}
