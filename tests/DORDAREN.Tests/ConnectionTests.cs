/*
 * Exercises the connect and disconnect path of the main view model against a loopback server that
 * answers 204. Each test imports a vless link to a local port, toggles the connection command, and
 * checks the status text, the connection flags and the status message. The first toggle starts the
 * engine and the second ends it. The cases are a round trip through the proxy port, a taken port,
 * a missing engine executable, an engine killed from outside, and a premium server refused without
 * a verified membership.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Headless.XUnit;
using DORDAREN.Windows.Models;
using DORDAREN.Windows.Services;
using DORDAREN.Windows.ViewModels;

namespace DORDAREN.Tests;

public class ConnectionTests
{
    /// <summary>
    /// Makes a fresh view model in its own data folder and imports one vless link named Local, so
    /// the later toggle has a server to connect through.
    /// </summary>
    private static async Task<MainViewModel> ImportedViewModelAsync(int serverPort)
    {
        var viewModel = TestSetup.NewViewModel();
        viewModel.ImportInput = TestSetup.VlessLink(serverPort, "Local");
        await viewModel.ImportCommand.ExecuteAsync(null);
        return viewModel;
    }

    [AvaloniaFact]
    public async Task ConnectRunsTheEngineToTheServerAndDisconnectEndsIt()
    {
        using var server = new NoContentServer();
        var viewModel = await ImportedViewModelAsync(server.Port);
        var port = TestSetup.FreePort();
        viewModel.Settings.SystemProxyPort = port;

        await viewModel.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.Equal(("Connected", true, true), (viewModel.ConnectionStatus, viewModel.IsConnected, viewModel.SelectedServer!.IsConnected));
        // The request names a made-up host, so it can only succeed if the proxy relays it to the
        // local server, which answers 204 whatever the host; the request count of one then shows
        // it passed through.
        using (var client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("127.0.0.1", port) }))
            Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync("http://dordaren.test/")).StatusCode);
        Assert.Equal(1, server.Requests);

        await viewModel.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.Equal(("Disconnected", false), (viewModel.ConnectionStatus, viewModel.IsConnected));
        // Once disconnected, nothing may listen on the proxy port, so a plain TCP connect there is
        // expected to fail.
        using var probe = new TcpClient();
        await Assert.ThrowsAsync<SocketException>(() => probe.ConnectAsync(IPAddress.Loopback, port));
    }

    [AvaloniaFact]
    public async Task ATakenPortFallsBackToAFreeOneThatTheSummaryShows()
    {
        using var server = new NoContentServer();
        using var taken = new NoContentServer();
        var viewModel = await ImportedViewModelAsync(server.Port);
        // The second server already holds this port, so the engine cannot bind it and has to fall
        // back.
        viewModel.Settings.SystemProxyPort = taken.Port;

        await viewModel.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsConnected);
        // The trailing space makes the match exact, so a longer port starting with the same digits
        // cannot match.
        Assert.DoesNotContain("127.0.0.1:" + taken.Port + " ", viewModel.RoutingSummary);
        await viewModel.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.Contains("127.0.0.1:" + taken.Port + " ", viewModel.RoutingSummary);
    }

    [AvaloniaFact]
    public async Task AMissingEngineEndsInAMessage()
    {
        var viewModel = await ImportedViewModelAsync(TestSetup.FreePort());
        var engine = BundledXrayInstaller.ExecutablePath;
        // The engine is renamed away and restored in finally, so later tests that share the engine
        // folder still find it even if the toggle throws.
        File.Move(engine, engine + ".away");
        try { await viewModel.ToggleConnectionCommand.ExecuteAsync(null); }
        finally { File.Move(engine + ".away", engine); }
        Assert.Equal(("Disconnected", false), (viewModel.ConnectionStatus, viewModel.IsConnected));
        Assert.Contains("engine is missing", viewModel.StatusMessage);
    }

    [AvaloniaFact]
    public async Task AnEngineThatEndsByItselfIsReported()
    {
        using var server = new NoContentServer();
        var viewModel = await ImportedViewModelAsync(server.Port);
        viewModel.Settings.SystemProxyPort = TestSetup.FreePort();
        await viewModel.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.True(viewModel.IsConnected);

        // Kills only xray processes whose executable is the bundled one, which makes the engine
        // appear to end by itself.
        foreach (var engine in System.Diagnostics.Process.GetProcessesByName("xray").Where(process => process.MainModule?.FileName == BundledXrayInstaller.ExecutablePath))
            engine.Kill();
        await TestSetup.WaitUntil(() => viewModel.StatusMessage.Contains("stopped unexpectedly"));
        Assert.Equal(("Disconnected", false), (viewModel.ConnectionStatus, viewModel.IsConnected));
    }

    [AvaloniaFact]
    public async Task AnUnverifiedPremiumServerIsRefused()
    {
        var viewModel = TestSetup.NewViewModel();
        viewModel.SelectedServer = new ServerItemViewModel(ConfigurationParser.Parse(TestSetup.VlessLink(443, "Premium")));
        // The premium source id is what marks the profile as premium; without a verified
        // membership the toggle must refuse and mention membership.
        viewModel.SelectedServer.Profile.SourceId = PremiumServers.SourceId;
        await viewModel.ToggleConnectionCommand.ExecuteAsync(null);
        Assert.False(viewModel.IsConnected);
        Assert.Contains("membership", viewModel.StatusMessage);
    }
}
