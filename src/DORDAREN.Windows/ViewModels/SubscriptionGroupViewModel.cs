/*
 * Builds one list group from an optional source and its profiles, wrapping each profile in a
 * ServerItemViewModel. The header, usage and expiry texts are worked out from the source.
 * Subheader is raised again whenever Servers changes, so the shown count stays current after
 * AddServer.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DORDAREN.Windows.Models;
using DORDAREN.Windows.Services;

namespace DORDAREN.Windows.ViewModels;

/// <summary>
/// One group of rows: the servers added directly (no Source), a subscription, or the public or
/// premium source.
/// </summary>
public partial class SubscriptionGroupViewModel : ViewModelBase
{
    public SubscriptionGroupViewModel(SubscriptionSource? source, IEnumerable<ProxyProfile> profiles)
    {
        Source = source;
        Servers = new(profiles.Select(profile => new ServerItemViewModel(profile)));
        Servers.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Subheader));
    }

    public SubscriptionSource? Source { get; }
    public ObservableCollection<ServerItemViewModel> Servers { get; }
    public string Name => Source?.Name ?? "Added servers";
    /// <summary>
    /// True only for user subscriptions: the group with no source and the public and premium groups
    /// are excluded.
    /// </summary>
    public bool IsSubscription => Source is not null && Source.Id != CommunityScanner.SourceId && Source.Id != PremiumServers.SourceId;

    [ObservableProperty] public partial bool IsExpanded { get; set; } = true;
    [ObservableProperty] public partial bool IsPinging { get; set; }
    [ObservableProperty] public partial bool IsRefreshing { get; set; }

    /// <summary>
    /// A group of added servers shows only the count, such as "3 servers".
    /// </summary>
    public string Subheader => Servers.Count + " servers" + (Source is null ? "" : " • updated " + Source.LastUpdated.ToLocalTime().ToString("g"));
    public bool HasUsage => Source?.Usage is not null;
    public string UsageText => Source?.Usage is not { } usage ? ""
        : FormatBytes(usage.UsedBytes) + " of " + (usage.TotalBytes > 0 ? FormatBytes(usage.TotalBytes) : "unlimited");
    public double UsagePercent => (Source?.Usage?.Fraction ?? 0) * 100;
    public string ExpiryText => Source?.Usage?.ExpiresAt is { } expires ? "Expires " + expires.ToLocalTime().ToString("d") : "No expiry date";

    public void AddServer(ServerItemViewModel server) => Servers.Add(server);

    /// <summary>
    /// Values of 1 GiB or more are shown in GB and smaller ones in MB, with up to two decimals. For
    /// example, 1610612736 bytes gives "1.5 GB" and 524288 bytes gives "0.5 MB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes >= 1L << 30
        ? (bytes / (double)(1L << 30)).ToString("0.##") + " GB"
        : (bytes / (double)(1L << 20)).ToString("0.##") + " MB";
}
