using Torritix.Client.Framework.Common;
using Torritix.TechHub.Agent;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Plugins.SampleCollector;
using Torritix.TechHub.Sdk.Common.Identifiers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollectionManager.Tests;

/// <summary>
/// A sysfs tree and a data folder of their own, and the stand-in agent started on them, as the
/// agent program starts it. Files are written before the start; stored data can be seeded.
/// </summary>
public sealed class AgentFixture : IDisposable
{
    public string SysfsRoot { get; } = Directory.CreateTempSubdirectory("sysfs").FullName;
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("data").FullName;
    public AgentHost Host { get; private set; } = null!;
    public ICollectionManager Cm => Host.CollectionManager;
    public DataManagerStandIn DataManager => Host.PluginManager.FindPluginsByType(typeof(DataManagerStandIn), PluginResolution.LoadedOnly).OfType<DataManagerStandIn>().Single();
    public SampleCollector Collector => Host.PluginManager.FindPluginsByType(typeof(ICollector), PluginResolution.LoadedOnly).OfType<SampleCollector>().Single();
    public static CancellationToken Ct => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    public AgentFixture()
    {
        WriteFile("class/dmi/id/product_name", "Test Product");
        WriteFile("class/dmi/id/bios_version", "1.0.0");
        WriteFile("class/power_supply/BAT0/manufacturer", "Acme");
        WriteFile("class/power_supply/AC/online", "1");
        WriteFile("class/hwmon/hwmon0/fan1_input", "1200");
        WriteFile("firmware/epsa/epsa.log", "boot ok");
    }

    public void WriteFile(string relativePath, string content)
    {
        var path = Path.Combine(SysfsRoot, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
    }

    /// <summary>Sets the agent up; what <paramref name="beforeStart"/> does runs before the plug-ins load.</summary>
    public AgentFixture Start(Action<AgentHost>? beforeStart = null)
    {
        Host = new AgentHost(new Dictionary<string, string> { ["SysfsRoot"] = SysfsRoot, ["DataFolder"] = DataFolder, ["LogLevel"] = "Warning" });
        beforeStart?.Invoke(Host);
        Host.StartAsync(Ct).GetAwaiter().GetResult();
        return this;
    }

    /// <summary>Writes the Data Manager's file, as an earlier run or an administrator would.</summary>
    public void SeedStore(Action<DataManagerStore> seed)
    {
        var store = new DataManagerStore();
        seed(store);
        File.WriteAllText(Path.Combine(DataFolder, "datamanager.json"), Newtonsoft.Json.JsonConvert.SerializeObject(store, DataManagerStandIn.JsonSettings));
    }

    /// <summary>The items of a datatype saved so far, read under the Data Manager's lock.</summary>
    public List<SavedItem> Saved(DatatypeId datatypeId)
    {
        lock (DataManager.Store)
        {
            return DataManager.Store.CollectedItems.Where(i => i.DatatypeId == datatypeId).ToList();
        }
    }

    /// <summary>Polls until the condition holds, or fails after the timeout.</summary>
    public static void WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out waiting");
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        Host?.Stop();
        Directory.Delete(SysfsRoot, true);
        // An event collection that was under way at the stop may still be saving.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Delete(DataFolder, true);
                return;
            }
            catch (IOException) when (attempt < 30)
            {
                Thread.Sleep(100);
            }
        }
    }
}
