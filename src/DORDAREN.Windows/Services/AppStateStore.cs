using System.Text.Json;
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

/// <summary>Keeps the PersistedAppState as JSON under the local application data folder.</summary>
public sealed class AppStateStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(AppDataPaths.LocalRoot, "DORDAREN", "state.json");

    public async Task<PersistedAppState> LoadAsync()
    {
        if (!File.Exists(FilePath)) return new PersistedAppState();
        await using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync<PersistedAppState>(stream, Options) ?? new PersistedAppState();
    }

    public async Task SaveAsync(PersistedAppState state, CancellationToken cancellationToken)
    {
        // The state is written to a side file first, so a save replaces the file whole.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporary = FilePath + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, state, Options, cancellationToken);
        File.Move(temporary, FilePath, overwrite: true);
    }
}
