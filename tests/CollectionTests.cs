using Torritix.TechHub.Agent;
using Torritix.TechHub.Common;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions;

namespace CollectionManager.Tests;

public class CollectionTests
{
    /// <summary>
    /// Building a datatype instance also registers its name with DatatypeNameResolver, so these IDs
    /// print with names.
    /// </summary>
    private static readonly DatatypeId Fan = new FanData().Metadata.DatatypeId;
    private static readonly DatatypeId Epsa = new EpsaLog().Metadata.DatatypeId;
    private static readonly ClientAppId A = new("A"), B = new("B");

    [Fact]
    public async Task PeriodicRequestIsStoredCollectedEveryIntervalForItsAppsAndRemovedWhenItExpires()
    {
        using var agent = new AgentFixture().Start();

        // Interval 2 s and duration 4 s make a Periodic request that expires 4 s after it is
        // received, so about two collections fit inside it.
        var id = await agent.Cm.RegisterCollectionRequestAsync(new CollectionRequestData(A, Fan, ItemId.All, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4)), AgentFixture.Ct);

        Assert.Contains(agent.DataManager.Store.Requests, r => r.RequestId == id);
        AgentFixture.WaitUntil(() => agent.Saved(Fan).Count() >= 2);
        Assert.All(agent.Saved(Fan), i => Assert.Equal([A], i.AppIds));
        AgentFixture.WaitUntil(() => agent.Cm.GetAllClientRequestsAsync(A, AgentFixture.Ct).Result.Count == 0);
        var saved = agent.Saved(Fan).Count();
        // Sleeping 2.5 s is longer than the 2 s interval, so any collection still scheduled after
        // expiry would show up as an extra saved item.
        Thread.Sleep(2500);
        Assert.Equal(saved, agent.Saved(Fan).Count());
    }

    /// <summary>
    /// FanData's shortest interval is 2 s, so the 1 s row is below it; BatteryStaticData is
    /// OnDemand, so a periodic request for it is refused.
    /// </summary>
    [Theory]
    [InlineData("FanData", 1, 10, false, typeof(DisallowedIntervalException))]
    [InlineData("FanData", 5, 0.5, false, typeof(InvalidIntervalException))]
    [InlineData("FanData", 5, 10, true, typeof(DisabledDatatypeException))]
    [InlineData("BatteryStaticData", 5, 10, false, typeof(DtpException))]
    [InlineData("NoSuchDatatype", 5, 10, false, typeof(ArgumentException))]
    public async Task InvalidRequestsAreRefused(string datatype, double interval, double duration, bool disabled, Type refusal)
    {
        using var agent = new AgentFixture().Start();
        // Type.GetType returns null for a name with no class in the stubs assembly, so
        // "NoSuchDatatype" becomes a bare DatatypeId.
        var datatypeId = Type.GetType($"Torritix.TechHub.Datatypes.{datatype}, Torritix.Framework.Stubs") is { } type
            ? ((Datatype)Activator.CreateInstance(type)!).Metadata.DatatypeId
            : new DatatypeId(datatype);
        if (disabled)
        {
            await agent.Cm.SetDatatypeStateAsync(datatypeId, DatatypeState.Disabled, UserRole.Admin, AgentFixture.Ct);
        }

        var e = await Assert.ThrowsAnyAsync<Exception>(() => agent.Cm.RegisterCollectionRequestAsync(
            new CollectionRequestData(A, datatypeId, ItemId.All, TimeSpan.FromSeconds(interval), TimeSpan.FromSeconds(duration)), AgentFixture.Ct));

        // Assert.IsType matches the exact type only, so a subclass thrown in place of DtpException
        // would fail its row.
        Assert.IsType(refusal, e);
        // A refused request must leave nothing in the store.
        Assert.Empty(agent.DataManager.Store.Requests);
    }

    [Fact]
    public async Task CancelledRequestStopsWhileAnotherClientsRequestForTheSameDatatypeGoesOn()
    {
        // Tasks that earlier agents left faulted at their stop are let go first; only this run's count.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var faults = new List<Exception>();
        EventHandler<UnobservedTaskExceptionEventArgs> onFault = (_, e) => { lock (faults) faults.Add(e.Exception); };
        TaskScheduler.UnobservedTaskException += onFault;
        using var agent = new AgentFixture().Start();
        // An infinite duration gives Expires of DateTimeOffset.MaxValue, so neither request
        // expires during the test.
        await agent.Cm.RegisterCollectionRequestAsync(new CollectionRequestData(A, Fan, ItemId.All, TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan), AgentFixture.Ct);
        await agent.Cm.RegisterCollectionRequestAsync(new CollectionRequestData(B, Fan, ItemId.All, TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan), AgentFixture.Ct);
        AgentFixture.WaitUntil(() => agent.Saved(Fan).Any());

        await agent.Cm.CancelClientRequestAsync(A, Fan, ItemId.All, AgentFixture.Ct);

        await Assert.ThrowsAsync<DtpException>(() => agent.Cm.GetClientRequestAsync(A, Fan, ItemId.All, AgentFixture.Ct));
        Assert.Equal(B, (await agent.Cm.GetClientRequestAsync(B, Fan, ItemId.All, AgentFixture.Ct)).ClientAppId);
        var saved = agent.Saved(Fan).Count();
        // Skip(saved) looks only at items saved after the cancel, and those must list B alone.
        AgentFixture.WaitUntil(() => agent.Saved(Fan).Skip(saved).Any(i => i.AppIds.SequenceEqual([B])));

        // The cancelled collection loop ended cleanly: no task of it was left faulted.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        TaskScheduler.UnobservedTaskException -= onFault;
        Assert.Empty(faults);
    }

    [Fact]
    public async Task OnDemandCollectionReturnsItemsAndTooFrequentCallsAnswerFromTheCache()
    {
        using var agent = new AgentFixture().Start();

        var items = await agent.Cm.CollectDatatypeAsync(A, Fan, ItemId.All, AgentFixture.Ct);
        agent.WriteFile("class/hwmon/hwmon0/fan1_input", "1300");
        // The second call comes straight after the first, well within FanData's 2 s shortest
        // interval, even though the file has changed in between.
        var cached = await agent.Cm.CollectDatatypeAsync(A, Fan, ItemId.All, AgentFixture.Ct);

        Assert.Equal("fan1_input", Assert.Single(items).ItemId.Value);
        // The very same list instance comes back, and only one item was saved, still with the old
        // value "1200".
        Assert.Same(items, cached);
        Assert.Equal("1200", (string?)Assert.Single(agent.Saved(Fan)).Item["Value"]);
    }

    [Fact]
    public void EventDrivenChangesAreCollectedForTheEventAppAndTheirFilesKeptEarlyEventsToo()
    {
        using var agent = new AgentFixture().Start();

        // epsa.log was reported as the collector was activated, before the scheduler was up.
        AgentFixture.WaitUntil(() => agent.Saved(Epsa).Any(i => (string?)i.Item["ItemId"] == "epsa.log"));
        agent.WriteFile("firmware/epsa/crash.log", "fan failure");

        AgentFixture.WaitUntil(() => agent.Saved(Epsa).Any(i => (string?)i.Item["ItemId"] == "crash.log"));
        // Event collections are saved under the client app ID "CollectionManager.Event", not under
        // any client's ID.
        Assert.All(agent.Saved(Epsa), i => Assert.Equal([new ClientAppId("CollectionManager.Event")], i.AppIds));
        // Kept files land in the securefiles folder under DataFolder, with names ending in
        // "-crash.log".
        AgentFixture.WaitUntil(() => Directory.GetFiles(Path.Combine(agent.DataFolder, "securefiles"), "*-crash.log").Length > 0);
    }

    [Theory]
    [InlineData(SmiAction.None, DatatypeState.Inactive)]
    [InlineData(SmiAction.None, DatatypeState.Disabled)]
    [InlineData(SmiAction.Block, DatatypeState.Active)]
    public async Task EventsOfDormantDisabledOrRestrictedDatatypesAreSkipped(SmiAction action, DatatypeState state)
    {
        using var agent = new AgentFixture();
        // The seed must be written before Start; its product and BIOS strings match the dmi files
        // that the fixture writes.
        agent.SeedStore(s => s.SmiActions.Add(new SmiActionEntry("Test Product", "1.0.0", action)));
        agent.Start();
        // EpsaLog defaults to Active, so only the other states need setting.
        if (state != DatatypeState.Active)
        {
            await agent.Cm.SetDatatypeStateAsync(Epsa, state, UserRole.Admin, AgentFixture.Ct);
        }

        agent.WriteFile("firmware/epsa/crash.log", "fan failure");
        // The 1.5 s wait gives the watcher and collection time to run before the item's absence is
        // checked.
        Thread.Sleep(1500);

        Assert.DoesNotContain(agent.Saved(Epsa), i => (string?)i.Item["ItemId"] == "crash.log");
    }
}
