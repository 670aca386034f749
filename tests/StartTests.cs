/*
 * Tests agent start and stop with the sample collector: what Start activates, stores and requests,
 * that a second owner of a datatype makes Start fail, and that Stop ends saving of collected data.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace CollectionManager.Tests;

public class StartTests
{
    [Fact]
    public async Task StartLoadsTheCollectorsDatatypesAndSubmitsTheDefaultRequestOfTheActiveLongCookedOne()
    {
        // After Start the collector has exactly LongCooked and EpsaLog active, LongCooked is
        // stored Active and Fan Inactive, and the default app holds a 3-second request for
        // LongCooked whose data gets saved.
        using var agent = new AgentFixture().Start();

        var longCooked = new BatteryDynamicData().Metadata.DatatypeId;
        var epsa = new EpsaLog().Metadata.DatatypeId;
        Assert.Equal(new HashSet<DatatypeId> { longCooked, epsa }, agent.Collector.ActiveDatatypes.ToHashSet());
        Assert.Equal(DatatypeState.Active, agent.DataManager.Store.DatatypeStates[longCooked.Value]);
        Assert.Equal(DatatypeState.Inactive, agent.DataManager.Store.DatatypeStates[new FanData().Metadata.DatatypeId.Value]);

        var defaultRequest = await agent.Cm.GetClientRequestAsync(new ClientAppId("CollectionManager.Default"), longCooked, ItemId.All, AgentFixture.Ct);
        Assert.Equal(TimeSpan.FromSeconds(3), defaultRequest.Interval);
        AgentFixture.WaitUntil(() => agent.Saved(longCooked).Any());
    }

    [Fact]
    public void DuplicateDatatypeOwnersAreRefused()
    {
        using var agent = new AgentFixture();

        // A collector that the agent had loaded before claims a datatype of the sample collector.
        var e = Assert.Throws<InvalidOperationException>(() => agent.Start(host =>
            host.PluginManager.LoadPluginsFromSources<IAgentPlugin>(new AgentPluginSourceHelper(host.Log, "CollectionManager.Tests.dll"))));
        Assert.Contains("did not start", e.Message);
    }

    [Fact]
    public void StopEndsCollection()
    {
        using var agent = new AgentFixture().Start();
        var longCooked = new BatteryDynamicData().Metadata.DatatypeId;
        AgentFixture.WaitUntil(() => agent.Saved(longCooked).Any());

        agent.Host.Stop();
        // The 500 ms wait lets collection already under way finish before counting; the 3.5-second
        // wait then spans more than one 3-second interval, so an unchanged count shows no further
        // saves.
        Thread.Sleep(500);
        var saved = agent.Saved(longCooked).Count;
        Thread.Sleep(3500);

        Assert.Equal(saved, agent.Saved(longCooked).Count);
    }
}
