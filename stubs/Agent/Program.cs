// Stand-in for the agent program: reads its settings (agent.settings beside it, then --NAME=VALUE
// arguments), starts the agent host and routes typed client calls, one line each on standard
// input, to ICollectionManager, printing each answer or error.
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Agent;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;

var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var settingsFile = Path.Combine(AppContext.BaseDirectory, "agent.settings");
foreach (var line in File.Exists(settingsFile) ? File.ReadAllLines(settingsFile) : [])
{
    if (!line.TrimStart().StartsWith('#') && line.Split('=', 2) is [var name, var value])
    {
        settings[name.Trim()] = value.Trim();
    }
}
foreach (var argument in args)
{
    if (argument.StartsWith("--") && argument[2..].Split('=', 2) is [var name, var value])
    {
        settings[name] = value;
    }
}

var host = new AgentHost(settings);
await host.StartAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
var cm = host.CollectionManager;
Console.WriteLine("ready: register, cancel, collect, state, restrictions, metadata, requests, quit");

// Datatypes are named by their class name (FanData) or their ID.
var datatypes = new Dictionary<string, DatatypeId>(StringComparer.OrdinalIgnoreCase);
foreach (var type in typeof(Datatype).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Datatype))))
{
    var id = ((Datatype)Activator.CreateInstance(type)!).Metadata.DatatypeId;
    datatypes[type.Name] = datatypes[id.Value] = id;
}
DatatypeId Datatype(string name) => datatypes.TryGetValue(name, out var id) ? id : new DatatypeId(name);
ItemId Item(string[] words, int index) => words.Length > index ? new ItemId(words[index]) : ItemId.All;
string Describe(ICollectionRequest r) => $"{r.RequestId} {r.ClientAppId} {DatatypeNameResolver.GetName(r.DatatypeId)} item {r.ItemId} {r.Reason} every {r.Interval} until {r.Expires:O}";

string? input;
while ((input = Console.ReadLine()) != null)
{
    var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
    var ct = timeout.Token;
    try
    {
        switch (words[0].ToLowerInvariant())
        {
            case "register" when words.Length >= 5:
                // register APP DATATYPE INTERVAL-SECONDS DURATION-SECONDS [ITEM]; a duration of -1 is infinite
                var duration = words[4] == "-1" ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(double.Parse(words[4]));
                var requestId = await cm.RegisterCollectionRequestAsync(new CollectionRequestData(new ClientAppId(words[1]), Datatype(words[2]), Item(words, 5), TimeSpan.FromSeconds(double.Parse(words[3])), duration), ct);
                Console.WriteLine($"registered {requestId}");
                break;
            case "cancel" when words.Length >= 3:
                await cm.CancelClientRequestAsync(new ClientAppId(words[1]), Datatype(words[2]), Item(words, 3), ct);
                Console.WriteLine("cancelled");
                break;
            case "collect" when words.Length >= 3:
                var items = await cm.CollectDatatypeAsync(new ClientAppId(words[1]), Datatype(words[2]), Item(words, 3), ct);
                Console.WriteLine($"collected {items.Count} item(s){string.Concat(items.Select(i => $"\n  {i.ItemId} = {Newtonsoft.Json.JsonConvert.SerializeObject(i)}"))}");
                break;
            case "state" when words.Length >= 3:
                // state DATATYPE STATE [ROLE]
                var role = words.Length > 3 ? Enum.Parse<UserRole>(words[3], true) : UserRole.Normal;
                await cm.SetDatatypeStateAsync(Datatype(words[1]), Enum.Parse<DatatypeState>(words[2], true), role, ct);
                Console.WriteLine("state set");
                break;
            case "restrictions":
                var restrictions = await cm.GetCurrentDatatypeRestrictionsAsync(ct);
                Console.WriteLine($"throttled: {string.Join(", ", restrictions.ThrottledDatatypes.Select(DatatypeNameResolver.GetName))}");
                Console.WriteLine($"blocked: {string.Join(", ", restrictions.BlockedDatatypes.Select(DatatypeNameResolver.GetName))}");
                break;
            case "metadata":
                var ids = words.Length > 1
                    ? [Datatype(words[1])]
                    : host.PluginManager.FindPluginsByType(typeof(ICollector), PluginResolution.LoadedOnly).Cast<ICollector>().SelectMany(c => c.GetSupportedDatatypes());
                foreach (var id in ids)
                {
                    var m = await cm.GetDatatypeMetadataAsync(id, ct);
                    Console.WriteLine($"{m.Name} {m.DatatypeId} {m.Trigger} default {m.DefaultState} every {m.DefaultCollectionInterval}, at most every {m.ShortestCollectionInterval}");
                }
                break;
            case "requests" when words.Length >= 2:
                // requests APP [DATATYPE [ITEM]]
                var requests = words.Length > 2
                    ? [await cm.GetClientRequestAsync(new ClientAppId(words[1]), Datatype(words[2]), Item(words, 3), ct)]
                    : await cm.GetAllClientRequestsAsync(new ClientAppId(words[1]), ct);
                Console.WriteLine($"{requests.Count} request(s){string.Concat(requests.Select(r => "\n  " + Describe(r)))}");
                break;
            case "quit":
                host.Stop();
                Console.WriteLine("stopped");
                return;
            default:
                Console.WriteLine($"error: unknown command or missing arguments: {input}");
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.GetType().Name}: {e.Message}");
    }
}
host.Stop();
