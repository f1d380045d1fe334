/*
 * Wraps one ProxyProfile as a bindable server row. IsPinging, LatencyMs and ScanStatus each raise
 * change notices for PingText and PingBrush, which work out the shown latency text and its colour
 * from those three values.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.ViewModels;

/// <summary>One server row.</summary>
public partial class ServerItemViewModel(ProxyProfile profile) : ViewModelBase
{
    public ProxyProfile Profile { get; } = profile;
    public string Name => Profile.Name;
    public string Address => Profile.Address;

    [ObservableProperty] public partial bool IsSelected { get; set; }
    [ObservableProperty] public partial bool IsConnected { get; set; }
    [ObservableProperty] public partial bool IsTcpOnly { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PingText), nameof(PingBrush))]
    public partial bool IsPinging { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PingText), nameof(PingBrush))]
    public partial int? LatencyMs { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PingText), nameof(PingBrush))]
    public partial string? ScanStatus { get; set; }

    /// <summary>
    /// A measured time wins; a status without a time is a failed check, except while a scan is
    /// still testing the row.
    /// </summary>
    public string PingText => IsPinging || ScanStatus == "Testing…" ? "…"
        : LatencyMs is { } milliseconds ? milliseconds + " ms"
        : ScanStatus is null ? "Ping" : "Fail";

    /// <summary>
    /// Grey while untested, testing or pinging without a time; red for a failed check; green under
    /// 1000 ms; orange at 1000 ms or more. For example, a LatencyMs of 850 is green, and a null
    /// time with any status other than "Testing…" is red.
    /// </summary>
    public IBrush PingBrush => LatencyMs switch
    {
        null when ScanStatus is null or "Testing…" || IsPinging => Brushes.LightGray,
        null => Brushes.IndianRed,
        < 1000 => Brushes.MediumSeaGreen,
        _ => Brushes.Orange
    };
}
