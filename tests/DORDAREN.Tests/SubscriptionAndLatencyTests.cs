/*
 * Tests subscription import from a local HTTP feed and the two latency checks. The import test
 * serves a base64 list with a title and a usage header, then serves a new body at the same URL and
 * expects the group's servers to be replaced. The latency tests time a plain TCP connect, and a
 * request sent through the engine to a 204 server.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Avalonia.Headless.XUnit;
using DORDAREN.Windows.Models;
using DORDAREN.Windows.Services;

namespace DORDAREN.Tests;

public class SubscriptionAndLatencyTests
{
    [AvaloniaFact]
    public async Task ASubscriptionImportsWithItsNameServersAndUsageAndAgainReplacesItsServers()
    {
        using var feed = new FeedServer();
        feed.Body = Convert.ToBase64String(Encoding.UTF8.GetBytes(TestSetup.VlessLink(1001, "One") + "\n" + TestSetup.VlessLink(1002, "Two")));
        feed.Headers["profile-title"] = "Local provider";
        // Upload and download are 1 GiB each and the total is 10 GiB, so 2 of 10 is used, which
        // the test expects as 20 percent and as 2 GB of 10 GB.
        feed.Headers["subscription-userinfo"] = "upload=1073741824; download=1073741824; total=10737418240; expire=1893456000";
        var viewModel = TestSetup.NewViewModel();
        // The feed is plain HTTP, which the importer refuses unless insecure subscriptions are
        // allowed.
        viewModel.Settings.AllowInsecureSubscriptions = true;

        viewModel.ImportInput = feed.Url;
        await viewModel.ImportCommand.ExecuteAsync(null);
        var group = Assert.Single(viewModel.Groups, group => group.IsSubscription);
        Assert.Equal(("Local provider", 2), (group.Name, group.Servers.Count));
        Assert.Equal((20d, "2 GB of 10 GB"), (group.UsagePercent, group.UsageText));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1893456000), group.Source!.Usage.ExpiresAt);

        // The second body is a single plain link rather than base64.
        feed.Body = TestSetup.VlessLink(1003, "Three");
        viewModel.ImportInput = feed.Url;
        await viewModel.ImportCommand.ExecuteAsync(null);
        group = Assert.Single(viewModel.Groups, group => group.IsSubscription);
        Assert.Equal(["Three"], group.Servers.Select(server => server.Name));
    }

    [Fact]
    public async Task AnHttpSubscriptionIsRefusedWhileInsecureHttpIsOff()
    {
        // Default settings leave insecure HTTP off, so the importer throws and names the option
        // that turns it on.
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => new SubscriptionImporter().ImportAsync("http://127.0.0.1:9/sub", new AppSettings()));
        Assert.Contains("Allow insecure HTTP subscriptions", exception.Message);
    }

    [Fact]
    public async Task TcpCheckTimesAnOpenPortAndFailsAClosedOne()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = new ProxyProfile { Server = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        Assert.True(await new LatencyService().MeasureAsync(open, 2) > 0);
        listener.Stop();
        // Once the listener has stopped, the connect fails and the result is null rather than an
        // exception.
        Assert.Null(await new LatencyService().MeasureAsync(open, 2));
    }

    [Fact]
    public async Task AProxyResponseCheckThroughTheEngineIsVerified()
    {
        using var server = new NoContentServer();
        // The proxy check sends a request through the engine to the 204 server; the message is
        // shown if verification fails.
        var result = await new LatencyService().MeasureProxyResponseAsync(ConfigurationParser.Parse(TestSetup.VlessLink(server.Port, "Live")), new AppSettings());
        Assert.True(result.ProxyVerified, result.Message);
        Assert.True(result.Milliseconds > 0);

        // A closed port with a one-second timeout yields neither verification nor a time.
        var dead = await new LatencyService().MeasureProxyResponseAsync(ConfigurationParser.Parse(TestSetup.VlessLink(TestSetup.FreePort(), "Dead")), new AppSettings { PingTimeoutSeconds = 1 });
        Assert.False(dead.ProxyVerified);
        Assert.Null(dead.Milliseconds);
    }
}
