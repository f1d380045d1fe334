/*
 * Holds the application's user settings as one observable model. CommunityToolkit.Mvvm's source
 * generator turns each `[ObservableProperty]` field into a public property named without the
 * underscore and capitalized (for example, `_corePath` becomes `CorePath`). Each generated setter
 * raises change notifications, so bindings see updates. The field initializers supply the
 * defaults, and nothing here validates values.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DORDAREN.Windows.Models;

public sealed partial class AppSettings : ObservableObject
{
    [ObservableProperty] private string _interfaceLanguage = "system";
    [ObservableProperty] private string _corePath = "";
    [ObservableProperty] private ConnectionMode _connectionMode;
    /// <summary>
    /// The three proxy ports default to the consecutive values 2080, 2081 and 2082, but nothing
    /// here checks that they differ or fall within the port range.
    /// </summary>
    [ObservableProperty] private int _systemProxyPort = 2080;
    [ObservableProperty] private int _socksProxyPort = 2081;
    [ObservableProperty] private int _lanProxyPort = 2082;
    [ObservableProperty] private bool _allowLanProxy;
    [ObservableProperty] private string _lanProxyUsername = "dordaren";
    [ObservableProperty] private string _lanProxyPassword = "";
    [ObservableProperty] private int _mtu = 1400;
    [ObservableProperty] private bool _strictRoute = true;
    [ObservableProperty] private bool _excludePrivateNetworks = true;
    [ObservableProperty] private bool _enableIpv6;
    [ObservableProperty] private DnsPreset _dnsPreset;
    [ObservableProperty] private string _customDns = "";
    [ObservableProperty] private CoreLogLevel _logLevel = CoreLogLevel.Info;
    [ObservableProperty] private bool _enableMultiplex;
    [ObservableProperty] private MultiplexProtocol _multiplexProtocol;
    [ObservableProperty] private int _multiplexMaxConnections = 4;
    [ObservableProperty] private int _multiplexMinStreams = 4;
    [ObservableProperty] private bool _multiplexPadding;
    [ObservableProperty] private bool _autoUpdateSubscriptions = true;
    /// <summary>
    /// A value of 1440 minutes equals 24 hours, so subscriptions refresh once a day by default.
    /// </summary>
    [ObservableProperty] private int _autoUpdateIntervalMinutes = 1440;
    [ObservableProperty] private bool _launchAtLogin;
    [ObservableProperty] private bool _autoConnectOnStartup;
    [ObservableProperty] private bool _startMinimized;
    [ObservableProperty] private bool _minimizeToTray = true;
    [ObservableProperty] private bool _saveWindowPosition = true;
    /// <summary>
    /// The window coordinates are nullable and stay null until assigned, unlike width and height,
    /// which start at 1320 by 820.
    /// </summary>
    [ObservableProperty] private int? _windowX;
    [ObservableProperty] private int? _windowY;
    [ObservableProperty] private double _windowWidth = 1320;
    [ObservableProperty] private double _windowHeight = 820;
    [ObservableProperty] private string _subscriptionUserAgent = "DORDAREN/Windows";
    [ObservableProperty] private bool _allowInsecureSubscriptions;
    /// <summary>
    /// This timeout is counted in seconds, whereas the update interval above is counted in minutes.
    /// </summary>
    [ObservableProperty] private int _pingTimeoutSeconds = 3;
    [ObservableProperty] private string _donationUrl = "https://donate.example/";
}
