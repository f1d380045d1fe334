using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

/// <summary>Result of a community scan.</summary>
public sealed record CommunityScanResult(
    IReadOnlyList<ProxyProfile> Profiles,
    int SourcesOk,
    int Discovered,
    int EndpointsReachable,
    int ProxyVerified,
    IReadOnlyDictionary<string, int>? LocalResponseMs = null);
