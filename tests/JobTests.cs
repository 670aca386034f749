/*
 * Tests the collection manager through a started agent: datatype state changes by role, the
 * default request for the long-cooked datatype, request expiry, SMI restrictions, metadata,
 * per-client request lookup, requests restored from the store and configuration profiles. Each
 * test builds its own agent, then drives the manager and checks its state event, the sample
 * collector's active datatypes and the store. Where a test needs stored state it seeds the store
 * before Start, as the restore, restriction and profile tests check what the agent does with that
 * state when it starts.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.ConfigurationProfiles;
using Torritix.TechHub.Common.PluginInterfaces.Instrumentation;
using Torritix.TechHub.DataManager.Interfaces;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Agent;
using Torritix.TechHub.Instrumentation.CollectionManager.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions;

namespace CollectionManager.Tests;

public class JobTests
{
    /// <summary>
    /// Fan is owned by the sample collector and starts Inactive, LongCooked starts Active with a
    /// default request, and Thermal has no owning collector, so its metadata is refused.
    /// </summary>
    private static readonly DatatypeId Fan = new FanData().Metadata.DatatypeId;
    private static readonly DatatypeId LongCooked = new BatteryDynamicData().Metadata.DatatypeId;
    private static readonly DatatypeId Thermal = new ThermalInfo().Metadata.DatatypeId;
    /// <summary>
    /// Client app under which the manager lists its default request for the long-cooked datatype.
    /// </summary>
    private static readonly ClientAppId DefaultApp = new("CollectionManager.Default");
    private static readonly ClientAppId AppA = new("A");

    /// <summary>
    /// Builds a request for every item at the given interval, with an infinite duration when none
    /// is given; for example Periodic(AppA, Fan, 2) asks for Fan every 2 seconds with no end.
    /// </summary>
    private static CollectionRequestData Periodic(ClientAppId app, DatatypeId id, int intervalSeconds, TimeSpan? duration = null)
        => new(app, id, ItemId.All, TimeSpan.FromSeconds(intervalSeconds), duration ?? Timeout.InfiniteTimeSpan);

    // set a datatype's state.
    [Theory]
    [InlineData(UserRole.Admin, DatatypeState.Active)]
    [InlineData(UserRole.Normal, DatatypeState.Inactive)]
    public async Task SettingAStateRaisesTheEventTellsTheCollectorAndPersistsOnlyAdminChanges(UserRole role, DatatypeState persisted)
    {
        // Both roles raise one Inactive to Active event and activate Fan in the collector, but
        // only an Admin's change reaches the store, so for Normal the stored state stays the
        // starting Inactive.
        using var agent = new AgentFixture().Start();
        var changes = new List<DatatypeStateChangedEventArgs>();
        agent.Cm.DatatypeStateChanged += (_, e) => changes.Add(e);

        await agent.Cm.SetDatatypeStateAsync(Fan, DatatypeState.Active, role, AgentFixture.Ct);

        var change = Assert.Single(changes);
        Assert.Equal((Fan, DatatypeState.Inactive, DatatypeState.Active), (change.DatatypeId, change.PreviousState, change.NewState));
        Assert.Contains(Fan, agent.Collector.ActiveDatatypes);
        Assert.Equal(persisted, agent.DataManager.Store.DatatypeStates[Fan.Value]);
    }

    /// <summary>
    /// A Normal user may not move a datatype into or out of Disabled: the call throws and the
    /// stored state is untouched, while the same call by an Admin goes through and is stored.
    /// </summary>
    [Theory]
    [InlineData(DatatypeState.Inactive, DatatypeState.Disabled)]
    [InlineData(DatatypeState.Disabled, DatatypeState.Active)]
    public async Task OnlyAnAdminChangesAStateToOrFromDisabled(DatatypeState stored, DatatypeState target)
    {
        using var agent = new AgentFixture();
        agent.SeedStore(store => store.DatatypeStates[Fan.Value] = stored);
        agent.Start();

        await Assert.ThrowsAsync<ConfigurationException>(() => agent.Cm.SetDatatypeStateAsync(Fan, target, UserRole.Normal, AgentFixture.Ct));
        Assert.Equal(stored, agent.DataManager.Store.DatatypeStates[Fan.Value]);

        await agent.Cm.SetDatatypeStateAsync(Fan, target, UserRole.Admin, AgentFixture.Ct);
        Assert.Equal(target, agent.DataManager.Store.DatatypeStates[Fan.Value]);
    }

    [Fact]
    public async Task AdminDeactivatingALongCookedDatatypeRemovesItsDefaultRequestAndActivatingAddsItBack()
    {
        using var agent = new AgentFixture().Start();

        // Deactivating LongCooked withdraws its default request, so looking it up throws and the
        // collector no longer has it active; reactivating submits the default request again with
        // its 3-second interval.
        await agent.Cm.SetDatatypeStateAsync(LongCooked, DatatypeState.Inactive, UserRole.Admin, AgentFixture.Ct);
        await Assert.ThrowsAsync<DtpException>(() => agent.Cm.GetClientRequestAsync(DefaultApp, LongCooked, ItemId.All, AgentFixture.Ct));
        Assert.DoesNotContain(LongCooked, agent.Collector.ActiveDatatypes);

        await agent.Cm.SetDatatypeStateAsync(LongCooked, DatatypeState.Active, UserRole.Admin, AgentFixture.Ct);
        var request = Assert.Single(await agent.Cm.GetAllClientRequestsAsync(DefaultApp, AgentFixture.Ct));
        Assert.Equal((LongCooked, TimeSpan.FromSeconds(3)), (request.DatatypeId, request.Interval));
    }

    [Fact]
    public async Task ADatatypeWhoseRequestsHaveAllExpiredTurnsInactive()
    {
        using var agent = new AgentFixture();
        // Fan begins Active so that the expiry of its only request can turn it Inactive.
        agent.SeedStore(store => store.DatatypeStates[Fan.Value] = DatatypeState.Active);
        agent.Start();
        var changes = new List<DatatypeStateChangedEventArgs>();
        // The list is locked here and in the polling below, since the expiry-driven change may be
        // raised off the test thread.
        agent.Cm.DatatypeStateChanged += (_, e) => { lock (changes) changes.Add(e); };

        // A 2-second duration: once it runs out Fan has no requests left, which should raise an
        // Inactive change, store Inactive and deactivate Fan in the collector.
        await agent.Cm.RegisterCollectionRequestAsync(Periodic(AppA, Fan, 2, TimeSpan.FromSeconds(2)), AgentFixture.Ct);

        AgentFixture.WaitUntil(() => { lock (changes) return changes.Any(c => c.DatatypeId == Fan && c.NewState == DatatypeState.Inactive); });
        Assert.Equal(DatatypeState.Inactive, agent.DataManager.Store.DatatypeStates[Fan.Value]);
        Assert.DoesNotContain(Fan, agent.Collector.ActiveDatatypes);
    }

    // restrictions.
    [Fact]
    public async Task ThrottledDatatypesAreListedAndRefused()
    {
        using var agent = new AgentFixture();
        // One Throttle entry for product Test Product with BIOS 1.0.0 throttles the three
        // datatypes LongCooked, Fan and Thermal, blocks none, and makes registering a request for
        // Fan throw.
        agent.SeedStore(store => store.SmiActions.Add(new SmiActionEntry("Test Product", "1.0.0", SmiAction.Throttle)));
        agent.Start();

        var restrictions = await agent.Cm.GetCurrentDatatypeRestrictionsAsync(AgentFixture.Ct);
        Assert.Equal(new HashSet<DatatypeId> { LongCooked, Fan, Thermal }, restrictions.ThrottledDatatypes.ToHashSet());
        Assert.Empty(restrictions.BlockedDatatypes);
        await Assert.ThrowsAsync<DatatypeCollectionRestrictionException>(() => agent.Cm.RegisterCollectionRequestAsync(Periodic(AppA, Fan, 2), AgentFixture.Ct));
    }

    // metadata.
    [Fact]
    public async Task MetadataIsGivenForEachOwnedDatatypeAndRefusedForOthers()
    {
        using var agent = new AgentFixture().Start();

        // Each owned datatype returns metadata with the same trigger as its own Metadata; Thermal,
        // which no collector owns, raises ArgumentException.
        foreach (var datatype in new Datatype[] { new BatteryStaticData(), new FanData(), new EpsaLog(), new BatteryDynamicData() })
        {
            var metadata = await agent.Cm.GetDatatypeMetadataAsync(datatype.Metadata.DatatypeId, AgentFixture.Ct);
            Assert.Equal(datatype.Metadata.Trigger, metadata.Trigger);
        }
        await Assert.ThrowsAsync<ArgumentException>(() => agent.Cm.GetDatatypeMetadataAsync(Thermal, AgentFixture.Ct));
    }

    // a client's requests.
    [Fact]
    public async Task AClientsRequestsAreListedAndARequestItDoesNotHaveIsRefused()
    {
        using var agent = new AgentFixture().Start();
        // Two requests for AppA: lookup by app, datatype and item returns the matching one,
        // listing returns both, and app B, which registered nothing, gets a DtpException.
        var fanRequest = await agent.Cm.RegisterCollectionRequestAsync(Periodic(AppA, Fan, 2), AgentFixture.Ct);
        var longCookedRequest = await agent.Cm.RegisterCollectionRequestAsync(Periodic(AppA, LongCooked, 1), AgentFixture.Ct);

        ICollectionRequest one = await agent.Cm.GetClientRequestAsync(AppA, Fan, ItemId.All, AgentFixture.Ct);
        Assert.Equal((fanRequest, TimeSpan.FromSeconds(2)), (one.RequestId, one.Interval));
        var all = await agent.Cm.GetAllClientRequestsAsync(AppA, AgentFixture.Ct);
        Assert.Equal(new HashSet<CollectionRequestId> { fanRequest, longCookedRequest }, all.Select(r => r.RequestId).ToHashSet());

        await Assert.ThrowsAsync<DtpException>(() => agent.Cm.GetClientRequestAsync(new ClientAppId("B"), Fan, ItemId.All, AgentFixture.Ct));
    }

    // persisted requests restored at start.
    [Fact]
    public async Task APersistedRequestIsBackInTheSchedulerAfterStart()
    {
        using var agent = new AgentFixture();
        var persisted = Periodic(AppA, Fan, 2);
        // The request exists only in the store; after Start the manager returns it under its
        // original id and the store still holds it.
        agent.SeedStore(store => store.Requests.Add(persisted));
        agent.Start();

        var restored = await agent.Cm.GetClientRequestAsync(AppA, Fan, ItemId.All, AgentFixture.Ct);
        Assert.Equal(persisted.RequestId, restored.RequestId);
        Assert.Contains(agent.DataManager.Store.Requests, r => r.RequestId == persisted.RequestId);
    }

    [Fact]
    public void APersistedRequestThatHasAlreadyExpiredIsNotCollected()
    {
        using var agent = new AgentFixture();
        // Received a minute ago with a 10-second duration, so it expired 50 seconds before Start.
        var received = DateTimeOffset.UtcNow.AddMinutes(-1);
        agent.SeedStore(store => store.Requests.Add(new CollectionRequestData(AppA, Fan, ItemId.All, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10))
            { Received = received, Expires = received.AddSeconds(10) }));
        agent.Start();

        // Three seconds exceeds the 2-second interval, so a live request would have saved at least
        // one Fan item by now.
        Thread.Sleep(3000);
        Assert.Empty(agent.Saved(Fan));
    }

    /// <summary>
    /// Thermal has no owner, so neither app gets the request scheduled; the store keeps it only
    /// when the app is User and drops it for B.
    /// </summary>
    [Theory]
    [InlineData("User", true)]
    [InlineData("B", false)]
    public async Task APersistedRequestForADatatypeNoCollectorOwnsIsSkippedAndKeptOnlyForTheUserApp(string app, bool kept)
    {
        using var agent = new AgentFixture();
        var persisted = Periodic(new ClientAppId(app), Thermal, 2);
        agent.SeedStore(store => store.Requests.Add(persisted));
        agent.Start();

        Assert.Empty(await agent.Cm.GetAllClientRequestsAsync(persisted.ClientAppId, AgentFixture.Ct));
        Assert.Equal(kept, agent.DataManager.Store.Requests.Any(r => r.RequestId == persisted.RequestId));
    }

    // configuration profiles.
    [Fact]
    public async Task AnActiveProfileRequestsItsLongCookedDatatypesAndActivatesTheOthers()
    {
        using var agent = new AgentFixture();
        var profileId = Guid.NewGuid();
        agent.SeedStore(store => store.ConfigurationProfiles.Add(new ConfigurationProfile(profileId, "P", ProfileState.Active, [LongCooked, Fan])));
        agent.Start();

        // Profile requests are filed under a client app id made from the profile's Guid string;
        // LongCooked gets a request at the same 3-second interval as the default one, while Fan is
        // activated and stored Active instead of requested.
        var request = await agent.Cm.GetClientRequestAsync(new ClientAppId(profileId.ToString()), LongCooked, ItemId.All, AgentFixture.Ct);
        Assert.Equal(TimeSpan.FromSeconds(3), request.Interval);
        Assert.Equal(DatatypeState.Active, agent.DataManager.Store.DatatypeStates[Fan.Value]);
        Assert.Contains(Fan, agent.Collector.ActiveDatatypes);
    }

    /// <summary>
    /// Both an Inactive profile and an Active one under a Throttle entry leave the profile with no
    /// requests and Fan stored Inactive and not active in the collector.
    /// </summary>
    [Theory]
    [InlineData(ProfileState.Inactive, SmiAction.None)]
    [InlineData(ProfileState.Active, SmiAction.Throttle)]
    public async Task AnInactiveProfileOrARestrictedDatatypeInAProfileChangesNothing(ProfileState state, SmiAction action)
    {
        using var agent = new AgentFixture();
        var profileId = Guid.NewGuid();
        agent.SeedStore(store =>
        {
            store.SmiActions.Add(new SmiActionEntry("Test Product", "1.0.0", action));
            store.ConfigurationProfiles.Add(new ConfigurationProfile(profileId, "P", state, [LongCooked, Fan]));
        });
        agent.Start();

        Assert.Empty(await agent.Cm.GetAllClientRequestsAsync(new ClientAppId(profileId.ToString()), AgentFixture.Ct));
        Assert.Equal(DatatypeState.Inactive, agent.DataManager.Store.DatatypeStates[Fan.Value]);
        Assert.DoesNotContain(Fan, agent.Collector.ActiveDatatypes);
    }
}
