/*
 * Immutable record pairing a list of proxy profiles with two integer counts.
 */
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

public sealed record CommunityPool(IReadOnlyList<ProxyProfile> Profiles, int SourcesOk, int Discovered);
