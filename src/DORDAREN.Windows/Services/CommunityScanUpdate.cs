using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

/// <summary>Live community scan progress.</summary>
public sealed record CommunityScanUpdate(
    IReadOnlyList<ProxyProfile> Profiles,
    IReadOnlyDictionary<string, int> Latencies,
    IReadOnlySet<string> CheckedKeys,
    int FeedsProcessed,
    int FeedsTotal,
    int FailedFeeds,
    int Checked,
    int Reachable);
