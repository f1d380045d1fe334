using System.Text.Json;

namespace DORDAREN.Windows.Services;

/// <summary>
/// Points the Windows (WinInet) proxy at the engine's HTTP port and puts back the settings it
/// replaced. Those are kept in a file, so a run that ended without restoring them is undone at the
/// next start. Off Windows each call does nothing.
/// </summary>
public sealed class WindowsSystemProxyManager
{
    private static string RecoveryPath => Path.Combine(AppDataPaths.LocalRoot, "DORDAREN", "proxy-recovery.json");

    public void Enable(int httpPort)
    {
        if (!OperatingSystem.IsWindows()) return;
        var server = "127.0.0.1:" + httpPort;
        Directory.CreateDirectory(Path.GetDirectoryName(RecoveryPath)!);
        File.WriteAllText(RecoveryPath, JsonSerializer.Serialize(new Recovery(server, WinInetGlobalProxy.Read())));
        WinInetGlobalProxy.Apply(WinInetGlobalProxy.Enabled(server, "localhost;127.*;<local>"));
    }

    public void Restore()
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(RecoveryPath)) return;
        var recovery = JsonSerializer.Deserialize<Recovery>(File.ReadAllText(RecoveryPath))!;
        // A proxy that someone else has set since is left as it is.
        if (WinInetGlobalProxy.Matches(recovery.Server)) WinInetGlobalProxy.Apply(recovery.Replaced);
        File.Delete(RecoveryPath);
    }

    public Task RecoverIfNeededAsync() => Task.Run(Restore);

    private sealed record Recovery(string Server, WinInetGlobalProxy.Settings Replaced);
}
