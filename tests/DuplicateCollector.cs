/*
 * A test collector plugin that claims Fan Data, the datatype the sample collector also owns, so an
 * agent loading both sees two owners for one datatype. It builds its metadata and supported
 * datatype from a fresh FanData instance, returns an empty list from every collection, and
 * completes activation and deactivation at once.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace CollectionManager.Tests;

/// <summary>A second collector that claims the sample collector's Fan Data.</summary>
[DtpPlugin("{9d1f0c0e-5b7a-4f7e-a1f1-3e2d7c4b9a01}", "Duplicate Collector", "Claims a datatype that another collector owns.")]
public sealed class DuplicateCollector : ICollector
{
    public event EventHandler<DatatypeValueChangedArg>? DatatypeValueChanged;
    public AgentPluginInfo GetAgentPluginInfo() => AgentPluginInfo.Of(GetType());
    public IEnumerable<ICollectionDatatypeMetadata> GetDatatypeMetadata() => [new FanData().Metadata];
    public IEnumerable<DatatypeId> GetSupportedDatatypes() => [new FanData().Metadata.DatatypeId];
    public List<ICollectionDatatypeItem> CollectData(DatatypeId datatypeId, ItemId itemId, CancellationToken cancellationToken) => [];
    public Task OnActivateAsync(DatatypeId datatypeId, CancellationToken cancellationToken) => Task.CompletedTask;
    public Task OnDeactivateAsync(DatatypeId datatypeId, CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// Raises the change event with a null argument; with no subscriber nothing happens.
    /// </summary>
    public void Start() => DatatypeValueChanged?.Invoke(this, null!);
    public void Stop() { }
}
