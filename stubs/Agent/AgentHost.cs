// Stand-in for the agent host: it sets up the agent instance and its plug-in manager, loads and
// starts the Data Manager, Common Platform Services and secure file store stand-ins and then the
// Collection Manager through the plug-in manager, and waits until the Collection Manager signals
// its start.
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Agent;

public sealed class AgentHost
{
    public AgentHost(IReadOnlyDictionary<string, string> settings)
    {
        DtpLog.DefaultLevel = Enum.Parse<DtpLogLevel>(settings.GetValueOrDefault("LogLevel", "Info"), ignoreCase: true);
        Log = new DtpLog("Agent");
        AgentInstance.Current = new AgentInstance(Log, settings);
    }

    public IDtpLog Log { get; }

    public PluginManager PluginManager => AgentInstance.Current.PluginManager;

    public ICollectionManager CollectionManager { get; private set; } = null!;

    /// <summary>Loads and starts the stand-ins, then the Collection Manager, and waits for its start.</summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        PluginManager.StartPlugins(PluginManager.LoadPluginsFromSources<IAgentPlugin>(
            new AgentPluginSourceHelper(Log, Path.GetFileName(typeof(AgentHost).Assembly.Location))));

        var started = PluginManager.StartPlugins(PluginManager.LoadPluginsFromSources<IAgentPlugin>(
            new AgentPluginSourceHelper(Log, "Torritix.TechHub.Instrumentation.CollectionManager.dll")));
        CollectionManager = started.OfType<ICollectionManager>().SingleOrDefault()
                            ?? throw new InvalidOperationException("The Collection Manager did not start");

        await ((IInitializationNotificationSupport)CollectionManager).WaitForStartAsync(cancellationToken);
        Log.Info("The Collection Manager has started.");
    }

    public void Stop() => PluginManager.StopPlugins();
}
