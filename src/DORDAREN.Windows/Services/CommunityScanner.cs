/*
 * Builds the list of public servers. ScanAsync reads feed URLs from a text file, and
 * ReadFeedsAsync downloads and parses each feed into a pool with one entry per ConfigurationKey.
 * Every pooled server then gets a TCP timing in parallel, and the list is sorted by that time.
 * MergeIntoState writes a profile list into the persisted state under the fixed SourceId, which is
 * also how saved profiles are known to belong to this source. Two IProgress reporters carry status
 * text and live results while the scan runs.
 */
using System.Collections.Concurrent;
using System.Net;
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

/// <summary>
/// Reads the public server feeds listed in PublicFeeds.txt beside the program (one URL a line) and
/// checks which of their servers answer over TCP.
/// </summary>
public sealed class CommunityScanner
{
    public static readonly Guid SourceId = new("6f1c3e52-8d0a-4b7e-9a43-2c5d8e1f0b17");

    private static string FeedListPath => Path.Combine(AppContext.BaseDirectory, "PublicFeeds.txt");

    /// <summary>The same key for two profiles of one server configuration, whatever their names.</summary>
    public static string ConfigurationKey(ProxyProfile profile) => string.Join('|',
        profile.ProtocolType, profile.Server.ToLowerInvariant(), profile.Port, profile.Uuid, profile.Password,
        profile.Encryption, profile.Transport, profile.Security, profile.ServerName, profile.Host, profile.Path,
        profile.ServiceName, profile.Flow, profile.PublicKey, profile.ShortId);

    /// <summary>Replaces the public source's profiles with the new ones, keeping the active profile.</summary>
    public static void MergeIntoState(PersistedAppState state, IReadOnlyList<ProxyProfile> profiles, Guid? activeProfileId)
    {
        // The source row is created on the first merge, with an empty Url because it has no
        // subscription address.
        var source = state.Subscriptions.FirstOrDefault(item => item.Id == SourceId);
        if (source is null)
            state.Subscriptions.Add(source = new SubscriptionSource { Id = SourceId, Name = "Public servers", Url = "" });
        // The active profile is kept only if it belongs to this source. A null activeProfileId
        // matches nothing, so in that case every old public profile is removed.
        var active = state.Profiles.FirstOrDefault(profile => profile.SourceId == SourceId && profile.Id == activeProfileId);
        state.Profiles.RemoveAll(profile => profile.SourceId == SourceId && profile != active);
        var activeKey = active is null ? null : ConfigurationKey(active);
        // A new profile with the same configuration as the kept active one is skipped, so the
        // active server is not listed twice. When no profile was kept, activeKey is null and no
        // key equals it.
        foreach (var profile in profiles.Where(profile => profile != active && ConfigurationKey(profile) != activeKey))
        {
            profile.SourceId = SourceId;
            profile.SourceName = source.Name;
            state.Profiles.Add(profile);
        }
        // The count includes the kept active profile; for example, a kept active profile plus 40
        // new ones gives 41.
        source.ServerCount = state.Profiles.Count(profile => profile.SourceId == SourceId);
        source.LastUpdated = DateTimeOffset.UtcNow;
    }

    public async Task<CommunityScanResult> ScanAsync(AppSettings settings, IProgress<string> progress, CancellationToken cancellationToken,
        IEnumerable<ProxyProfile> existingProfiles, bool verifyProxies, int? proxyPort, IProgress<CommunityScanUpdate> liveResults)
    {
        // Blank lines and lines starting with # are skipped. With no file, feeds is empty, and the
        // scan throws below because no source was read.
        var feeds = File.Exists(FeedListPath)
            ? File.ReadLines(FeedListPath).Select(line => line.Trim()).Where(line => line.Length > 0 && !line.StartsWith('#')).ToArray()
            : [];
        var existing = existingProfiles.ToList();
        var (pool, failedFeeds) = await ReadFeedsAsync(feeds, existing, settings, proxyPort, progress, cancellationToken);
        if (pool.SourcesOk == 0)
            throw new InvalidDataException("No public server feed could be read. Check the internet connection, or the feed list in PublicFeeds.txt, and try again.");

        // Both dictionaries are keyed by ConfigurationKey. latencies holds only the servers that
        // answered, while checkedKeys holds every server tried, so a failed server can be told
        // apart from an untested one.
        var latencies = new ConcurrentDictionary<string, int>();
        var checkedKeys = new ConcurrentDictionary<string, bool>();
        var latencyService = new LatencyService();
        var checkedCount = 0;
        // Copies are passed, so the receiver gets a snapshot rather than dictionaries the parallel
        // loop is still filling.
        void Report() => liveResults.Report(new CommunityScanUpdate(pool.Profiles, new Dictionary<string, int>(latencies),
            checkedKeys.Keys.ToHashSet(), feeds.Length, feeds.Length, failedFeeds, checkedKeys.Count, latencies.Count));
        Report();
        // Up to 32 TCP checks run at once.
        await Parallel.ForEachAsync(pool.Profiles, new ParallelOptions { MaxDegreeOfParallelism = 32, CancellationToken = cancellationToken }, async (profile, _) =>
        {
            var key = ConfigurationKey(profile);
            if (await latencyService.MeasureAsync(profile, settings.PingTimeoutSeconds) is { } milliseconds) latencies[key] = milliseconds;
            checkedKeys[key] = true;
            var count = Interlocked.Increment(ref checkedCount);
            // Reports every 25th server and the last one; with 60 servers it reports at 25, 50 and
            // 60.
            if (count % 25 == 0 || count == pool.Profiles.Count)
            {
                progress.Report($"Checked {count} of {pool.Profiles.Count} servers…");
                Report();
            }
        });

        // Servers that did not answer sort last through int.MaxValue, and OrderBy is stable, so
        // they keep their pool order.
        var sorted = pool.Profiles.OrderBy(profile => latencies.GetValueOrDefault(ConfigurationKey(profile), int.MaxValue)).ToList();
        var verified = 0;
        // Verification runs one server at a time, fastest first, and starts a separate engine for
        // each server. Only servers that answered over TCP are verified.
        if (verifyProxies)
            foreach (var profile in sorted.Where(profile => latencies.ContainsKey(ConfigurationKey(profile))))
                if ((await latencyService.MeasureProxyResponseAsync(profile, settings)).ProxyVerified) verified++;
        // The fourth value counts the servers that answered in under 2000 ms.
        return new CommunityScanResult(sorted, pool.SourcesOk, pool.Discovered, latencies.Values.Count(milliseconds => milliseconds < 2000), verified, latencies);
    }

    /// <summary>
    /// Parses every feed, leaving out servers the user already has in another source. A server
    /// already saved in the public source keeps its saved profile, so its row and Id stay.
    /// </summary>
    private static async Task<(CommunityPool Pool, int FailedFeeds)> ReadFeedsAsync(string[] feeds, List<ProxyProfile> existing, AppSettings settings,
        int? proxyPort, IProgress<string> progress, CancellationToken cancellationToken)
    {
        // Servers in other sources are left out of the scan. Saved public profiles are looked up
        // by key, and DistinctBy keeps the first of any duplicates so that ToDictionary never
        // meets a repeated key.
        var owned = existing.Where(profile => profile.SourceId != SourceId).Select(ConfigurationKey).ToHashSet();
        var saved = existing.Where(profile => profile.SourceId == SourceId).DistinctBy(ConfigurationKey).ToDictionary(ConfigurationKey);
        var found = new Dictionary<string, ProxyProfile>();
        int sourcesOk = 0, failed = 0, discovered = 0;
        // When proxyPort is set, the feeds are fetched through the local engine's HTTP port.
        // Otherwise UseProxy is false, so no proxy is used, not even the system one.
        using var client = new HttpClient(new HttpClientHandler
        {
            Proxy = proxyPort is null ? null : new WebProxy("127.0.0.1", proxyPort.Value),
            UseProxy = proxyPort is not null
        }) { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", settings.SubscriptionUserAgent);
        for (var index = 0; index < feeds.Length; index++)
        {
            progress.Report($"Reading public feed {index + 1} of {feeds.Length}…");
            try
            {
                var profiles = ConfigurationParser.ParseMany(await client.GetStringAsync(feeds[index], cancellationToken));
                sourcesOk++;
                discovered += profiles.Count;
                foreach (var profile in profiles)
                {
                    var key = ConfigurationKey(profile);
                    // TryAdd keeps the first entry for each key, so a server listed in several
                    // feeds appears once, while discovered still counts every copy.
                    if (!owned.Contains(key)) found.TryAdd(key, saved.GetValueOrDefault(key) ?? profile);
                }
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested) { failed++; }
        }
        return (new CommunityPool(found.Values.ToList(), sourcesOk, discovered), failed);
    }
}
