/*
 * Finds the engine executables shipped in an Engines folder under the program's base directory and
 * checks that they exist. Both classes share EnginePath and EnsureShippedAsync. Nothing is
 * downloaded, so a missing engine shows up as a faulted task carrying a FileNotFoundException with
 * the expected path.
 */
namespace DORDAREN.Windows.Services;

/// <summary>The Xray engine shipped in the Engines folder beside the program.</summary>
public static class BundledXrayInstaller
{
    public static string ExecutablePath => BundledCoreInstaller.EnginePath("xray");

    public static Task EnsureInstalledAsync() => BundledCoreInstaller.EnsureShippedAsync(ExecutablePath, "Xray");
}

/// <summary>The sing-box engine shipped in the Engines folder beside the program.</summary>
public static class BundledCoreInstaller
{
    public static string ExecutablePath => EnginePath("sing-box");

    public static Task EnsureInstalledAsync() => EnsureShippedAsync(ExecutablePath, "sing-box");

    public static bool IsBundledPath(string path) => string.Equals(Path.GetFullPath(path), ExecutablePath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// On Windows the name gets .exe, so "sing-box" becomes Engines\sing-box.exe; on other systems
    /// the name stays bare.
    /// </summary>
    internal static string EnginePath(string name) => Path.Combine(AppContext.BaseDirectory, "Engines", OperatingSystem.IsWindows() ? name + ".exe" : name);

    internal static Task EnsureShippedAsync(string path, string name) => File.Exists(path)
        ? Task.CompletedTask
        : Task.FromException(new FileNotFoundException($"The bundled {name} engine is missing from {Path.GetDirectoryName(path)}. Reinstall the complete DORDAREN package.", path));
}
