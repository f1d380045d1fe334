using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

/// <summary>
/// Runs the connection engine: Xray behind the Windows system proxy, or sing-box for the
/// full-device tunnel.
/// </summary>
public sealed class CoreProcessManager(CoreConfigBuilder coreConfigBuilder, XrayConfigBuilder xrayConfigBuilder, LogStore logs, WindowsSystemProxyManager systemProxy) : IAsyncDisposable
{
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);
    private Process? _process;

    public event EventHandler<string>? UnexpectedStop;
    public bool IsRunning => _process is not null;
    public Guid? ActiveProfileId { get; private set; }
    public ConnectionMode ActiveConnectionMode { get; private set; }
    public int? ActiveSystemProxyPort { get; private set; }
    public int? ActiveSocksProxyPort { get; private set; }
    public int? ActiveLanProxyPort { get; private set; }

    public async Task StartAsync(ProxyProfile profile, AppSettings settings)
    {
        await StopAsync();
        Process process;
        int? httpPort = null, socksPort = null, lanPort = null;
        if (settings.ConnectionMode == ConnectionMode.FullDeviceTunnel)
        {
            var path = ResolveCorePath(settings.CorePath)
                ?? throw new FileNotFoundException("sing-box was not found. Choose sing-box.exe in Settings or reinstall the complete DORDAREN package.");
            var addresses = await Dns.GetHostAddressesAsync(profile.Server);
            // The tunnel changes the device's routes, so Windows asks for administrator approval.
            process = StartEngine(path, coreConfigBuilder.Build(profile, settings, addresses), logs, elevate: OperatingSystem.IsWindows());
        }
        else
        {
            await BundledXrayInstaller.EnsureInstalledAsync();
            // A port that is taken falls back to a free one, which the Active…Port members report.
            httpPort = AvailablePort(settings.SystemProxyPort, IPAddress.Loopback);
            socksPort = AvailablePort(settings.SocksProxyPort, IPAddress.Loopback);
            lanPort = settings.AllowLanProxy ? AvailablePort(settings.LanProxyPort, IPAddress.Any) : null;
            process = StartEngine(BundledXrayInstaller.ExecutablePath, xrayConfigBuilder.Build(profile, settings, httpPort.Value, socksPort.Value, lanPort), logs);
            try
            {
                await WaitForPortAsync(process, httpPort.Value, StartTimeout);
                systemProxy.Enable(httpPort.Value);
            }
            catch { Kill(process); throw; }
        }
        (ActiveProfileId, ActiveConnectionMode) = (profile.Id, settings.ConnectionMode);
        (ActiveSystemProxyPort, ActiveSocksProxyPort, ActiveLanProxyPort) = (httpPort, socksPort, lanPort);
        _process = process;
        process.Exited += OnExited;
        // An engine that ended before the handler was attached raises no Exited event.
        if (process.HasExited) OnExited(process, EventArgs.Empty);
    }

    public async Task StopAsync()
    {
        var process = Interlocked.Exchange(ref _process, null);
        if (process is null) return;
        ClearActive();
        Kill(process);
        await process.WaitForExitAsync();
        systemProxy.Restore();
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    private void OnExited(object? sender, EventArgs eventArgs)
    {
        // StopAsync clears _process first, so only an engine that ended by itself gets past here.
        if (sender is not Process process || Interlocked.CompareExchange(ref _process, null, process) != process) return;
        ClearActive();
        systemProxy.Restore();
        UnexpectedStop?.Invoke(this, $"The connection engine stopped unexpectedly (exit code {process.ExitCode}). See Logs for details.");
    }

    private void ClearActive() =>
        (ActiveProfileId, ActiveSystemProxyPort, ActiveSocksProxyPort, ActiveLanProxyPort) = (null, null, null, null);

    public static bool IsSingBoxExecutable(string path) =>
        File.Exists(path) && Path.GetFileName(path).ToLowerInvariant() is "sing-box.exe" or "sing-box";

    /// <summary>The custom sing-box chosen in Settings, else the bundled one; null when neither exists.</summary>
    public static string? ResolveCorePath(string customPath) =>
        !string.IsNullOrWhiteSpace(customPath) && IsSingBoxExecutable(customPath) ? customPath
        : File.Exists(BundledCoreInstaller.ExecutablePath) ? BundledCoreInstaller.ExecutablePath : null;

    /// <summary>
    /// Starts an engine as "run -c &lt;config file&gt;" and sends its output lines to the log. The
    /// config file is removed when the engine ends.
    /// </summary>
    internal static Process StartEngine(string path, string config, LogStore? logs, bool elevate = false)
    {
        var configPath = Path.Combine(Path.GetTempPath(), "dordaren-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(configPath, config);
        // An elevated start goes through the shell, which cannot hand over the engine's output.
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = elevate,
            Verb = elevate ? "runas" : "",
            RedirectStandardOutput = !elevate,
            RedirectStandardError = !elevate,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        info.ArgumentList.Add("run");
        info.ArgumentList.Add("-c");
        info.ArgumentList.Add(configPath);
        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        var name = Path.GetFileNameWithoutExtension(path);
        process.OutputDataReceived += (_, line) => { if (line.Data is not null) logs?.Add(line.Data, name); };
        process.ErrorDataReceived += (_, line) => { if (line.Data is not null) logs?.Add(line.Data, name); };
        process.Exited += (_, _) => File.Delete(configPath);
        process.Start();
        if (!elevate)
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        return process;
    }

    internal static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    /// <summary>The preferred port when it can be bound, else one the system picks.</summary>
    internal static int AvailablePort(int preferred, IPAddress address)
    {
        var listener = new TcpListener(address, preferred);
        try { listener.Start(); }
        catch (SocketException)
        {
            listener = new TcpListener(address, 0);
            listener.Start();
        }
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static async Task WaitForPortAsync(Process process, int port, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (process.HasExited)
                throw new InvalidOperationException($"The engine stopped while starting (exit code {process.ExitCode}). See Logs for details.");
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline) { await Task.Delay(100); }
            catch (SocketException) { throw new TimeoutException("The engine did not open its proxy port in time. See Logs for details."); }
        }
    }
}
