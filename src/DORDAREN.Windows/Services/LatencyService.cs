using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

/// <summary>Server checks: a TCP connect time, or one HTTP request through the proxy itself.</summary>
public sealed class LatencyService
{
    private const string ProbeUrl = "http://www.gstatic.com/generate_204";

    /// <summary>The TCP connect time in milliseconds, or null on a timeout or refusal.</summary>
    public async Task<int?> MeasureAsync(ProxyProfile profile, int timeoutSeconds)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        using var client = new TcpClient();
        var stopwatch = Stopwatch.StartNew();
        try { await client.ConnectAsync(profile.Server, profile.Port, timeout.Token); }
        catch (Exception exception) when (exception is SocketException or OperationCanceledException) { return null; }
        return (int)Math.Ceiling(stopwatch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Starts the Xray engine for the profile on free local ports and times one HTTP request through
    /// it. A profile that fails gives a result with a message.
    /// </summary>
    public async Task<ServerResponseResult> MeasureProxyResponseAsync(ProxyProfile profile, AppSettings settings)
    {
        Process? engine = null;
        try
        {
            await BundledXrayInstaller.EnsureInstalledAsync();
            var httpPort = CoreProcessManager.AvailablePort(0, IPAddress.Loopback);
            var socksPort = CoreProcessManager.AvailablePort(0, IPAddress.Loopback);
            engine = CoreProcessManager.StartEngine(BundledXrayInstaller.ExecutablePath, new XrayConfigBuilder().Build(profile, settings, httpPort, socksPort, null), null);
            await CoreProcessManager.WaitForPortAsync(engine, httpPort, TimeSpan.FromSeconds(15));
            using var client = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("127.0.0.1", httpPort), UseProxy = true })
            {
                Timeout = TimeSpan.FromSeconds(settings.PingTimeoutSeconds)
            };
            var stopwatch = Stopwatch.StartNew();
            using var response = await client.GetAsync(ProbeUrl, HttpCompletionOption.ResponseHeadersRead);
            var milliseconds = (int)Math.Ceiling(stopwatch.Elapsed.TotalMilliseconds);
            return response.IsSuccessStatusCode
                ? new ServerResponseResult(milliseconds, true, "Proxy verified · " + milliseconds + " ms")
                : new ServerResponseResult(null, false, $"The proxy answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
        catch (TaskCanceledException) { return new ServerResponseResult(null, false, $"No response within {settings.PingTimeoutSeconds} s."); }
        catch (Exception exception) { return new ServerResponseResult(null, false, exception.Message); }
        finally
        {
            if (engine is not null) CoreProcessManager.Kill(engine);
        }
    }
}
