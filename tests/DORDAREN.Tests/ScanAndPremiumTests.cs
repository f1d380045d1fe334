/*
 * Covers the public-server scanner and the merging of public and premium servers into saved state.
 * Scan tests write the shared feed list file and empty it again in finally. Merge tests work
 * directly on a PersistedAppState. The last test runs the membership commands through the view
 * model.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using DORDAREN.Windows.Models;
using DORDAREN.Windows.Services;

namespace DORDAREN.Tests;

public class ScanAndPremiumTests
{
    /// <summary>
    /// Uses a one-second ping timeout, a default cancellation token and progress reporters that
    /// nothing reads, so a test varies only the profiles it already owns.
    /// </summary>
    private static Task<CommunityScanResult> ScanAsync(IEnumerable<ProxyProfile> existing) => new CommunityScanner().ScanAsync(
        new AppSettings { PingTimeoutSeconds = 1 }, new Progress<string>(), default, existing, false, null, new Progress<CommunityScanUpdate>());

    [Fact]
    public async Task AScanPutsTheReachableServerFirstAndLeavesOutOnesTheUserHas()
    {
        // The listener is never accepted from, yet TCP connects to it still complete through its
        // backlog, which makes its port look reachable.
        var reachable = new TcpListener(IPAddress.Loopback, 0);
        reachable.Start();
        var port = ((IPEndPoint)reachable.LocalEndpoint).Port;
        var owned = TestSetup.VlessLink(port, "Owned");
        using var feed = new FeedServer { Body = string.Join("\n", TestSetup.VlessLink(TestSetup.FreePort(), "Dead"), TestSetup.VlessLink(port, "Live"), owned) };
        File.WriteAllText(TestSetup.FeedListPath, "# local feed\n" + feed.Url + "\n");
        try
        {
            // The owned link comes back under another name, so the scanner must match it by
            // configuration, not by name, to leave it out.
            var result = await ScanAsync([ConfigurationParser.Parse(owned.Replace("#Owned", "#Renamed"))]);
            Assert.Equal(["Live", "Dead"], result.Profiles.Select(profile => profile.Name));
            Assert.True(result.LocalResponseMs![CommunityScanner.ConfigurationKey(result.Profiles[0])] > 0);
            // One source read, three links found, one endpoint reachable, and none verified
            // through a proxy, since the listener never replies.
            Assert.Equal((1, 3, 1, 0), (result.SourcesOk, result.Discovered, result.EndpointsReachable, result.ProxyVerified));
        }
        finally
        {
            // Empties the feed list so later tests do not scan this local feed.
            File.WriteAllText(TestSetup.FeedListPath, "");
            reachable.Stop();
        }
    }

    [Fact]
    public async Task AFeedListThatCannotBeReadEndsInItsMessage()
    {
        // The only feed points at a closed port, so no feed can be read.
        File.WriteAllText(TestSetup.FeedListPath, $"http://127.0.0.1:{TestSetup.FreePort()}/feed\n");
        try
        {
            var exception = await Assert.ThrowsAsync<InvalidDataException>(() => ScanAsync([]));
            Assert.StartsWith("No public server feed could be read.", exception.Message);
        }
        finally { File.WriteAllText(TestSetup.FeedListPath, ""); }
    }

    [Fact]
    public void APublicMergeReplacesTheServersButKeepsTheActiveOne()
    {
        var state = new PersistedAppState();
        var active = ConfigurationParser.Parse(TestSetup.VlessLink(1001, "Active"));
        var old = ConfigurationParser.Parse(TestSetup.VlessLink(1002, "Old"));
        CommunityScanner.MergeIntoState(state, [active, old], null);
        // The same link under a new name plays the active server turning up again in a scan.
        var activeAgain = ConfigurationParser.Parse(active.RawLink.Replace("#Active", "#Again"));
        var fresh = ConfigurationParser.Parse(TestSetup.VlessLink(1003, "New"));

        // The expected result keeps the active profile under its old name and drops Old. Every
        // profile carries the public source id, and a single Public servers subscription counts
        // two servers.
        CommunityScanner.MergeIntoState(state, [activeAgain, fresh], active.Id);
        Assert.Equal(["Active", "New"], state.Profiles.Select(profile => profile.Name));
        Assert.All(state.Profiles, profile => Assert.Equal(CommunityScanner.SourceId, profile.SourceId));
        Assert.Equal(("Public servers", 2), (Assert.Single(state.Subscriptions).Name, state.Subscriptions[0].ServerCount));
    }

    [Fact]
    public void APremiumMergeAddsItsSourceAndAnEmptyListRemovesIt()
    {
        var state = new PersistedAppState { Profiles = [ConfigurationParser.Parse(TestSetup.VlessLink(1001, "Mine"))] };
        // The premium merge adds one subscription with the premium source id and tags the new
        // profile with it, while Mine stays untouched.
        PremiumServers.MergeIntoState(state, [ConfigurationParser.Parse(TestSetup.VlessLink(1002, "Premium"))]);
        Assert.Equal(PremiumServers.SourceId, Assert.Single(state.Subscriptions).Id);
        Assert.Equal(PremiumServers.SourceId, state.Profiles.Single(profile => profile.Name == "Premium").SourceId);

        // An empty premium list removes both the premium subscription and its profiles.
        PremiumServers.MergeIntoState(state, []);
        Assert.Empty(state.Subscriptions);
        Assert.Equal(["Mine"], state.Profiles.Select(profile => profile.Name));
    }

    [AvaloniaFact]
    public async Task AMembershipRefreshLeavesTheAppUnpaid()
    {
        var viewModel = TestSetup.NewViewModel();
        // Refresh, yearly purchase and redeem with an empty code are run in turn; none grants a
        // membership or a premium group, and the last message is the empty-code one.
        await viewModel.RefreshMembershipCommand.ExecuteAsync(null);
        await viewModel.PurchaseYearlyCommand.ExecuteAsync(null);
        await viewModel.ActivateRedeemCodeCommand.ExecuteAsync(null);
        Assert.False(viewModel.HasMembership);
        Assert.DoesNotContain(viewModel.Groups, group => group.Source?.Id == PremiumServers.SourceId);
        Assert.Equal("Enter a redeem code first.", viewModel.MembershipMessage);
    }
}
