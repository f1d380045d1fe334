/*
 * Holds the state behind the main window: server profiles grouped by where they came from (direct
 * imports, subscriptions, the public scan and the premium list), the connection, the membership
 * and the settings. InitializeAsync must run first. It loads the persisted state, recovers the
 * system proxy and prepares the engines in parallel, then builds the groups and starts the timers.
 * The shared _state holds the profiles, subscriptions, settings and selected profile. Commands
 * change it, call RebuildGroups to refresh the bound collections and call SaveAsync, which writes
 * under a lock. Settings edits are debounced, normalized and saved automatically, and premium
 * connections are allowed only after a membership refresh has verified them.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DORDAREN.Windows.Localization;
using DORDAREN.Windows.Models;
using DORDAREN.Windows.Services;

namespace DORDAREN.Windows.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Refilled from _state by RebuildGroups; ScanPublicAsync may also append the public group
    /// while a scan is running.
    /// </summary>
    public ObservableCollection<SubscriptionGroupViewModel> Groups { get; } = [];
    /// <summary>
    /// Computed on each read, so anything that changes Groups must raise PropertyChanged for it.
    /// "Free" and "Premium" keep only the scanner or premium group. Any other value keeps every
    /// remaining group, including the direct-import group, whose null Source gives a null id that
    /// matches neither source id.
    /// </summary>
    public IEnumerable<SubscriptionGroupViewModel> VisibleGroups => Groups.Where(g => ServerSource switch
    {
        "Free" => g.Source?.Id == CommunityScanner.SourceId,
        "Premium" => g.Source?.Id == PremiumServers.SourceId,
        _ => g.Source?.Id != CommunityScanner.SourceId && g.Source?.Id != PremiumServers.SourceId
    });
    /// <summary>
    /// Used as a tag with the values "Added", "Free" and "Premium". Another value still shows the
    /// added groups, but then none of the Is*Source flags is true.
    /// </summary>
    [ObservableProperty] public partial string ServerSource { get; set; } = "Added";
    public bool IsAddedSource => ServerSource == "Added";
    public bool IsFreeSource => ServerSource == "Free";
    public bool IsPremiumSource => ServerSource == "Premium";
    /// <summary>
    /// Raises the flags that are derived from ServerSource. Returning to "Added" starts a
    /// reachability check, but only after InitializeAsync has begun, because startup runs its own
    /// check.
    /// </summary>
    partial void OnServerSourceChanged(string value)
    {
        OnPropertyChanged(nameof(VisibleGroups));
        OnPropertyChanged(nameof(IsAddedSource));
        OnPropertyChanged(nameof(IsFreeSource));
        OnPropertyChanged(nameof(IsPremiumSource));
        if (value == "Added" && _initialized) _ = CheckAddedServersAsync();
    }

    /// <summary>
    /// Always returns to the Connect page. When "Added" is chosen and no added group has any
    /// servers, the import dialog opens right away.
    /// </summary>
    [RelayCommand]
    private void ChooseSource(string source)
    {
        ServerSource = source;
        CurrentPage = "Connect";
        if (source == "Added" && !Groups.Any(group => group.Source?.Id != CommunityScanner.SourceId
            && group.Source?.Id != PremiumServers.SourceId && group.Servers.Count > 0))
            OpenImport();
    }
    /// <summary>
    /// Redeeming uses the same purchase flow as the plans, with the product id "redeem".
    /// </summary>
    [RelayCommand] private async Task RedeemMembershipAsync() => await PurchaseMembershipAsync("redeem");
    [ObservableProperty] public partial string RedeemCodeInput { get; set; } = "";
    /// <summary>
    /// Refuses to run while IsBusy is set. The code box is cleared only after the service returns;
    /// if RedeemAsync throws, the input stays and finally still clears IsBusy. The membership is
    /// refreshed only when the code activated it.
    /// </summary>
    [RelayCommand]
    private async Task ActivateRedeemCodeAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var status = await _membership.RedeemAsync(RedeemCodeInput);
            RedeemCodeInput = "";
            MembershipMessage = status.Message;
            StatusMessage = status.Message;
            if (status.IsActive) await RefreshMembershipAsync();
        }
        finally { IsBusy = false; }
    }
    public ObservableCollection<LogEntry> Logs { get; }
    public IReadOnlyList<LanguageChoice> LanguageChoices => InterfaceLanguage.Choices;
    /// <summary>
    /// Returns the first choice when the stored language code is not in the list. The setter
    /// ignores null and the current code, stores the new code and switches the active interface
    /// language.
    /// </summary>
    public LanguageChoice SelectedLanguage
    {
        get => LanguageChoices.FirstOrDefault(x => x.Code == Settings.InterfaceLanguage) ?? LanguageChoices[0];
        set
        {
            if (value is null || value.Code == Settings.InterfaceLanguage) return;
            Settings.InterfaceLanguage = value.Code;
            InterfaceLanguage.Current.Select(value.Code);
            OnPropertyChanged(nameof(SelectedLanguage));
        }
    }
    /// <summary>
    /// Reads through _state, so the object changes when InitializeAsync replaces _state. For that
    /// reason the PropertyChanged handler is attached only after loading.
    /// </summary>
    public AppSettings Settings => _state.Settings;
    public Array DnsPresetValues { get; } = Enum.GetValues<DnsPreset>();
    public Array LogLevelValues { get; } = Enum.GetValues<CoreLogLevel>();
    public Array MultiplexProtocolValues { get; } = Enum.GetValues<MultiplexProtocol>();
    public bool IsStorePackage { get; }
    /// <summary>
    /// Full-device TUN depends only on the package type; the packaged build always stays in system
    /// proxy mode.
    /// </summary>
    public bool SupportsFullDeviceTunnel => !IsStorePackage;
    /// <summary>
    /// True only when TUN is supported and system proxy mode is selected at the moment.
    /// </summary>
    public bool CanChooseFullDeviceTunnel => SupportsFullDeviceTunnel && IsSystemProxyMode;
    public bool HasFullDeviceTunnelSelected => SupportsFullDeviceTunnel && UseFullDeviceTunnel;
    public bool ShowFullDeviceTunnelOptions => SupportsFullDeviceTunnel && UseFullDeviceTunnel;
    public string AppVersionLabel => "DORDAREN " + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "unknown");
    public string AppVersionShortLabel => "v" + (typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "unknown");
    public string InstallationLabel => IsStorePackage ? "Packaged Windows app" : "Windows app";

    /// <summary>
    /// The getter reads the stored mode. The setter refuses to turn TUN on where it is unsupported
    /// and does nothing when the mode is unchanged; otherwise it writes the mode and raises every
    /// derived flag. It does not disconnect or reconnect, which SetConnectionModeAsync does.
    /// </summary>
    public bool UseFullDeviceTunnel
    {
        get => Settings.ConnectionMode == ConnectionMode.FullDeviceTunnel;
        set
        {
            if (value && !SupportsFullDeviceTunnel) return;
            var mode = value ? ConnectionMode.FullDeviceTunnel : ConnectionMode.SystemProxy;
            if (Settings.ConnectionMode == mode) return;
            Settings.ConnectionMode = mode;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSystemProxyMode));
            OnPropertyChanged(nameof(ConnectionModeLabel));
            OnPropertyChanged(nameof(CanChooseFullDeviceTunnel));
            OnPropertyChanged(nameof(HasFullDeviceTunnelSelected));
            OnPropertyChanged(nameof(ShowFullDeviceTunnelOptions));
            RefreshSettingsSummaries();
        }
    }

    public bool IsSystemProxyMode => !UseFullDeviceTunnel;
    public string ConnectionModeLabel => UseFullDeviceTunnel ? "FULL DEVICE TUNNEL" : "WINDOWS SYSTEM PROXY";
    /// <summary>
    /// While connected, it prefers the ports the running core actually bound, so the summary shows
    /// the live ports rather than the configured ones.
    /// </summary>
    public string RoutingSummary => UseFullDeviceTunnel
        ? "Full-device TUN • administrator approval required"
        : "Windows proxy • 127.0.0.1:" + (_core.ActiveSystemProxyPort ?? Settings.SystemProxyPort) + " (HTTP), 127.0.0.1:" + (_core.ActiveSocksProxyPort ?? Settings.SocksProxyPort) + " (SOCKS)";

    /// <summary>
    /// In system proxy mode the DNS preset is ignored. The default arm covers any other preset and
    /// shows the trimmed custom DNS, or "not set" when it is blank.
    /// </summary>
    public string DnsSummary => IsSystemProxyMode
        ? "Remote website resolution • no local or JSON DNS"
        : Settings.DnsPreset switch
        {
            DnsPreset.CloudflareAndGoogle => "Cloudflare + Google over HTTPS",
            DnsPreset.Cloudflare => "Cloudflare DNS over HTTPS",
            DnsPreset.Google => "Google DNS over HTTPS",
            DnsPreset.Quad9 => "Quad9 DNS over HTTPS",
            DnsPreset.Local => "Windows / local network",
            _ => string.IsNullOrWhiteSpace(Settings.CustomDns) ? "Custom • not set" : Settings.CustomDns.Trim()
        };

    public string MultiplexSummary => Settings.EnableMultiplex
        ? $"{Settings.MultiplexProtocol} • {Settings.MultiplexMaxConnections} connections • {Settings.MultiplexMinStreams}+ streams"
        : "Off • safest compatibility";

    /// <summary>
    /// The host is the first IPv4 address from GetPrimaryIpv4Address. The port is the live LAN port
    /// when the core has one.
    /// </summary>
    public string LanProxySummary => Settings.AllowLanProxy
        ? $"Authenticated • {GetPrimaryIpv4Address()}:{_core.ActiveLanProxyPort ?? Settings.LanProxyPort}"
        : "Off • this PC only";

    /// <summary>
    /// FormatInterval turns minutes into words, so 120 gives "Every 2 hours".
    /// </summary>
    public string SubscriptionUpdateSummary => Settings.AutoUpdateSubscriptions
        ? "Every " + FormatInterval(Settings.AutoUpdateIntervalMinutes)
        : "Manual updates";

    /// <summary>
    /// OnSelectedServerChanged copies this choice into each row's IsSelected flag.
    /// </summary>
    [ObservableProperty] public partial ServerItemViewModel? SelectedServer { get; set; }
    [ObservableProperty] public partial string ConnectionStatus { get; set; } = "Disconnected";
    [ObservableProperty] public partial string ConnectionDuration { get; set; } = "00:00:00";
    [ObservableProperty] public partial string StatusMessage { get; set; } = "Ready";
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial bool IsScanning { get; set; }
    [ObservableProperty] public partial string CurrentPage { get; set; } = "Connect";
    [ObservableProperty] public partial bool IsImportOpen { get; set; }
    [ObservableProperty] public partial string ImportInput { get; set; } = "";
    [ObservableProperty] public partial string ImportError { get; set; } = "";
    [ObservableProperty] public partial bool IsDeleteConfirmationOpen { get; set; }
    [ObservableProperty] public partial ServerItemViewModel? PendingDelete { get; set; }
    [ObservableProperty] public partial string CoreStatus { get; set; } = "Checking engine…";
    [ObservableProperty] public partial string MembershipMessage { get; set; } = "Checking DORDAREN membership…";
    [ObservableProperty] public partial string ScanMessage { get; set; } = "Ready to scan.";
    [ObservableProperty] public partial string? MonthlyPrice { get; set; }
    [ObservableProperty] public partial string? YearlyPrice { get; set; }
    [ObservableProperty] public partial bool HasMembership { get; set; }
    /// <summary>
    /// Read straight from the core and not observable. RefreshConnectionIndicators raises the
    /// change after each connect or disconnect.
    /// </summary>
    public bool IsConnected => _core.IsRunning;
    public string ConnectButtonText => IsConnected ? "Disconnect" : "Connect";
    public bool HasSelectedServer => SelectedServer is not null;
    public bool HasNoSelectedServer => SelectedServer is null;
    /// <summary>
    /// Only Connect and Logs are renamed; other pages show their own name, for example "Settings".
    /// </summary>
    public string PageTitle => CurrentPage switch
    {
        "Connect" => "Servers",
        "Logs" => "Activity & Logs",
        _ => CurrentPage
    };
    public bool IsConnectPage => CurrentPage == "Connect";
    public bool IsSettingsPage => CurrentPage == "Settings";
    public bool IsLogsPage => CurrentPage == "Logs";
    /// <summary>
    /// The discover page is the "Premium servers" page, one of the three names Navigate accepts.
    /// </summary>
    public bool IsDiscoverPage => CurrentPage == "Premium servers";

    public string MonthlyOfferLabel => MonthlyPrice is null
        ? "Monthly membership"
        : "Monthly · " + MonthlyPrice;
    public string YearlyOfferLabel => YearlyPrice is null
        ? "Yearly membership"
        : "Yearly · " + YearlyPrice;
    /// <summary>
    /// Raises the title and page flags, which are all computed from CurrentPage.
    /// </summary>
    partial void OnCurrentPageChanged(string value)
    {
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(IsConnectPage));
        OnPropertyChanged(nameof(IsSettingsPage));
        OnPropertyChanged(nameof(IsLogsPage));
        OnPropertyChanged(nameof(IsDiscoverPage));
    }

    partial void OnImportErrorChanged(string value) => OnPropertyChanged(nameof(HasImportError));
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(IsWorking));
    partial void OnIsScanningChanged(bool value) => OnPropertyChanged(nameof(IsWorking));
    /// <summary>
    /// Sets IsSelected on the chosen row and clears it on every other row in every group. A null
    /// value clears all of them.
    /// </summary>
    partial void OnSelectedServerChanged(ServerItemViewModel? value)
    {
        foreach (var item in Groups.SelectMany(g => g.Servers)) item.IsSelected = item == value;
        OnPropertyChanged(nameof(HasSelectedServer));
        OnPropertyChanged(nameof(HasNoSelectedServer));
    }
    partial void OnMonthlyPriceChanged(string? value) => OnPropertyChanged(nameof(MonthlyOfferLabel));
    partial void OnYearlyPriceChanged(string? value) => OnPropertyChanged(nameof(YearlyOfferLabel));

    public bool HasImportError => !string.IsNullOrWhiteSpace(ImportError);
    /// <summary>
    /// Both IsBusy and IsScanning hooks raise this, so the indicator stays on while either is set.
    /// </summary>
    public bool IsWorking => IsBusy || IsScanning;
    /// <summary>
    /// Counts servers across all groups, not only the visible ones.
    /// </summary>
    public string EmptyMessage => Groups.Sum(group => group.Servers.Count) == 0
        ? "Import a share link or subscription to begin."
        : "Choose a server from the sidebar.";
    /// <summary>
    /// The view handles these events: one copies the given text to the clipboard and one opens a
    /// file picker. The view model does no clipboard or dialog work itself.
    /// </summary>
    public event EventHandler<string>? CopyRequested;
    public event EventHandler? BrowseCoreRequested;

    private readonly AppStateStore _stateStore;
    private readonly SubscriptionImporter _subscriptionImporter;
    private readonly LatencyService _latencyService;
    private readonly WebsiteMembershipService _membership = new();
    private readonly CoreProcessManager _core;
    private readonly LogStore _logs;
    private readonly WindowsSystemProxyManager _systemProxy;
    private readonly CommunityScanner _communityScanner = new();
    /// <summary>
    /// Starts at 5 seconds. Each tick sets the next interval to 5 seconds while an account link is
    /// pending and to 60 seconds otherwise.
    /// </summary>
    private readonly DispatcherTimer _membershipTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Triggers a background public scan every 15 minutes.
    /// </summary>
    private readonly DispatcherTimer _publicScanTimer = new() { Interval = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Time of each profile's last added-server check, keyed by profile id. CheckAddedServersAsync
    /// skips rows checked within 5 minutes.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _addedPingTimes = [];
    /// <summary>
    /// Replaced by the loaded state in InitializeAsync; every command reads and mutates this
    /// instance.
    /// </summary>
    private PersistedAppState _state = new();
    /// <summary>
    /// One slot, so saves from commands, the debounce and shutdown run one after another.
    /// </summary>
    private readonly SemaphoreSlim _saveLock = new(1, 1);
    /// <summary>
    /// Re-entrancy guards: a second call while one is running returns at once.
    /// </summary>
    private bool _checkingAddedServers;
    private bool _refreshingMembership;
    /// <summary>
    /// Set only when the membership is active and the premium list is non-empty. It is cleared at
    /// the start of every refresh, so premium connects are refused while a refresh is in flight.
    /// </summary>
    private bool _premiumConnectionVerified;
    private DateTimeOffset? _connectedAt;
    private CancellationTokenSource? _durationTimer;
    private CancellationTokenSource? _subscriptionUpdateTimer;
    /// <summary>
    /// Cancelled and replaced on each settings change, so only the last change within the delay
    /// saves.
    /// </summary>
    private CancellationTokenSource? _settingsSaveDebounce;
    /// <summary>
    /// Set while NormalizeSettings runs after the debounce, so its own writes do not schedule
    /// another save.
    /// </summary>
    private bool _suppressSettingsAutoSave;
    /// <summary>
    /// These flags are OR'ed across debounced changes, so a later unrelated change cannot drop an
    /// earlier need to update startup or the timer.
    /// </summary>
    private bool _pendingStartupUpdate;
    private bool _pendingSubscriptionTimerUpdate;
    /// <summary>
    /// Set at the start of InitializeAsync. It gates the source-change check, activation refresh,
    /// settings autosave and the subscription timer.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// The public constructor detects the package type; the internal one lets callers choose it.
    /// </summary>
    public MainViewModel() : this(WindowsStartupManager.IsPackaged) { }

    internal MainViewModel(bool isStorePackage)
    {
        IsStorePackage = isStorePackage;
        // While a link is pending the timer polls every 5 seconds, otherwise every 60. A tick is
        // skipped when a refresh is already running.
        _membershipTimer.Tick += async (_, _) =>
        {
            _membershipTimer.Interval = TimeSpan.FromSeconds(_membership.IsLinkPending ? 5 : 60);
            if (!_refreshingMembership) await RefreshMembershipAsync();
        };
        // Skips the tick when offline or mid-scan; ScanPublicAsync also skips while busy.
        _publicScanTimer.Tick += async (_, _) =>
        {
            if (NetworkInterface.GetIsNetworkAvailable() && !IsScanning)
                await ScanPublicAsync();
        };
        _logs = new LogStore();
        Logs = _logs.Entries;
        _stateStore = new();
        _subscriptionImporter = new();
        _latencyService = new();
        _systemProxy = new();
        // The core manager receives both config builders, the log store and the proxy manager, and
        // uses them to start and stop connections.
        _core = new(new CoreConfigBuilder(), new XrayConfigBuilder(), _logs, _systemProxy);
        // The event may be raised off the UI thread, so bound properties are updated inside a
        // dispatcher post.
        _core.UnexpectedStop += (_, message) => Dispatcher.UIThread.Post(() =>
        {
            ConnectionStatus = "Disconnected";
            StatusMessage = message;
            StopDurationTimer();
            RefreshConnectionIndicators();
        });
    }

    public void SetStoreWindowHandle(IntPtr handle) => _membership.SetWindowHandle(handle);

    /// <summary>
    /// Returns at once if already started. _initialized is set before the first await, so a second
    /// call made during startup also returns.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized) return;
        _initialized = true;
        // State loading, proxy recovery and engine setup start together on the thread pool.
        // Loading also re-parses the stored links.
        var stateTask = Task.Run(async () =>
        {
            var loaded = await _stateStore.LoadAsync();
            RefreshParsedProfileCompatibility(loaded);
            return loaded;
        });
        var proxyRecoveryTask = Task.Run(RecoverSystemProxyAsync);
        var enginePreparationTask = Task.Run(PrepareBundledEnginesAsync);
        // Only the state is awaited here; recovery and engine setup keep running until the WhenAll
        // below.
        _state = await stateTask;
        if (OperatingSystem.IsWindows())
        {
            // Applies the stored launch-at-login choice; failures are ignored so startup
            // continues.
            try { WindowsStartupManager.SetEnabled(Settings.LaunchAtLogin); }
            catch { }
        }
        NormalizeSettings();
        InterfaceLanguage.Current.Select(Settings.InterfaceLanguage);
        OnPropertyChanged(nameof(SelectedLanguage));
        // A stored core path that is not a sing-box executable is cleared and saved, so
        // auto-detection applies.
        if (!string.IsNullOrWhiteSpace(Settings.CorePath) && !CoreProcessManager.IsSingBoxExecutable(Settings.CorePath))
        {
            Settings.CorePath = "";
            await SaveAsync();
        }
        // Attached after normalizing, so startup corrections do not trigger autosave, and attached
        // to the loaded settings object.
        Settings.PropertyChanged += OnSettingsPropertyChanged;
        OnPropertyChanged(nameof(Settings));
        OnPropertyChanged(nameof(UseFullDeviceTunnel));
        OnPropertyChanged(nameof(IsSystemProxyMode));
        OnPropertyChanged(nameof(ConnectionModeLabel));
        OnPropertyChanged(nameof(CanChooseFullDeviceTunnel));
        OnPropertyChanged(nameof(HasFullDeviceTunnelSelected));
        OnPropertyChanged(nameof(ShowFullDeviceTunnelOptions));
        RebuildGroups(_state.SelectedProfileId);
        RefreshSettingsSummaries();
        StartSubscriptionUpdateTimer();
        CoreStatus = "Preparing bundled engines…";
        StatusMessage = "Preparing DORDAREN…";
        // Each task returns null or an error message; the first non-blank message becomes the
        // status and blocks auto-connect.
        var startupMessages = await Task.WhenAll(proxyRecoveryTask, enginePreparationTask);
        var startupError = startupMessages.FirstOrDefault(message => !string.IsNullOrWhiteSpace(message));
        UpdateCoreStatus();
        StatusMessage = startupError ?? (Groups.Count == 0 ? "Import your first server to begin." : "Ready");
        await RefreshMembershipAsync();
        // The timers start only after the first membership refresh has finished.
        _membershipTimer.Start(); _publicScanTimer.Start();
        // The scan and the check are fire-and-forget, so startup does not wait for them.
        if (NetworkInterface.GetIsNetworkAvailable()) _ = ScanPublicAsync();
        if (IsAddedSource) _ = CheckAddedServersAsync();
        // Auto-connect needs the setting, a selected server and a clean startup.
        if (Settings.AutoConnectOnStartup && SelectedServer is not null && startupError is null)
            await ConnectSelectedAsync();
    }

    /// <summary>
    /// Returns an error message instead of throwing, so the WhenAll in InitializeAsync does not
    /// fault because of it.
    /// </summary>
    private async Task<string?> RecoverSystemProxyAsync()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            await _systemProxy.RecoverIfNeededAsync();
            return null;
        }
        catch (Exception ex) { return "Windows proxy recovery failed: " + ex.Message; }
    }

    /// <summary>
    /// Installs both bundled engines in parallel; any failure becomes one message.
    /// </summary>
    private static async Task<string?> PrepareBundledEnginesAsync()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            await Task.WhenAll(
                BundledCoreInstaller.EnsureInstalledAsync(),
                BundledXrayInstaller.EnsureInstalledAsync());
            return null;
        }
        catch (Exception ex) { return "Bundled engine setup failed: " + ex.Message; }
    }

    /// <summary>
    /// Re-parses each stored RawLink and copies only the transport fields back onto the profile;
    /// ids and sources stay. Profiles whose link no longer parses keep their stored values.
    /// </summary>
    private static void RefreshParsedProfileCompatibility(PersistedAppState state)
    {
        foreach (var profile in state.Profiles)
            if (!string.IsNullOrWhiteSpace(profile.RawLink))
                try
                {
                    var parsed = ConfigurationParser.Parse(profile.RawLink);
                    profile.Alpn = parsed.Alpn;
                    profile.AllowInsecure = parsed.AllowInsecure;
                    profile.Path = parsed.Path;
                    profile.Host = parsed.Host;
                    profile.XhttpMode = parsed.XhttpMode;
                    profile.XhttpExtra = parsed.XhttpExtra;
                    profile.MaxEarlyData = parsed.MaxEarlyData;
                    profile.EarlyDataHeaderName = parsed.EarlyDataHeaderName;
                    profile.SpiderX = parsed.SpiderX;
                }
                catch (ConfigurationParseException) { }
    }

    /// <summary>
    /// Stops the timers and the pending debounce first so nothing fires while the core is disposed.
    /// The final SaveAsync writes _state, including any settings a cancelled debounce had not
    /// saved.
    /// </summary>
    public async Task ShutdownAsync()
    {
        StopDurationTimer();
        StopSubscriptionUpdateTimer();
        _membershipTimer.Stop(); _publicScanTimer.Stop();
        _settingsSaveDebounce?.Cancel();
        _settingsSaveDebounce?.Dispose();
        _settingsSaveDebounce = null;
        Settings.PropertyChanged -= OnSettingsPropertyChanged;
        await _core.DisposeAsync();
        await SaveAsync();
    }

    /// <summary>
    /// Any unknown page name falls back to Connect.
    /// </summary>
    [RelayCommand] private void Navigate(string page) => CurrentPage = page is "Settings" or "Logs" or "Premium servers" ? page : "Connect";
    /// <summary>
    /// "Tun", in any letter case, selects TUN; any other string selects system proxy. If connected,
    /// it disconnects before the switch, saves, then reconnects so the new mode applies.
    /// </summary>
    [RelayCommand]
    private async Task SetConnectionModeAsync(string mode)
    {
        var newMode = string.Equals(mode, "Tun", StringComparison.OrdinalIgnoreCase)
            ? ConnectionMode.FullDeviceTunnel
            : ConnectionMode.SystemProxy;
        if (newMode == ConnectionMode.FullDeviceTunnel && !SupportsFullDeviceTunnel)
        {
            StatusMessage = "Full-device TUN is available in the direct Windows installer. The Store app uses system proxy mode.";
            return;
        }
        if (Settings.ConnectionMode == newMode) return;
        var reconnect = IsConnected;
        if (reconnect) await DisconnectAsync();
        Settings.ConnectionMode = newMode;
        OnPropertyChanged(nameof(UseFullDeviceTunnel));
        OnPropertyChanged(nameof(IsSystemProxyMode));
        OnPropertyChanged(nameof(ConnectionModeLabel));
        OnPropertyChanged(nameof(CanChooseFullDeviceTunnel));
        OnPropertyChanged(nameof(HasFullDeviceTunnelSelected));
        OnPropertyChanged(nameof(ShowFullDeviceTunnelOptions));
        RefreshSettingsSummaries();
        await SaveAsync();
        StatusMessage = newMode == ConnectionMode.SystemProxy
            ? "System proxy mode selected."
            : "Full-device TUN selected; Windows will request administrator approval when connecting.";
        if (reconnect) await ConnectSelectedAsync();
    }

    /// <summary>
    /// Saves the selection. It reconnects only when connected to a different profile, which moves
    /// the live connection to the new server.
    /// </summary>
    [RelayCommand]
    private async Task SelectServerAsync(ServerItemViewModel? server)
    {
        if (server is null) return;
        SelectedServer = server;
        _state.SelectedProfileId = server.Profile.Id;
        await SaveAsync();
        if (IsConnected && _core.ActiveProfileId != server.Profile.Id) await ConnectSelectedAsync();
    }

    [RelayCommand] private async Task ToggleConnectionAsync() { if (IsConnected) await DisconnectAsync(); else await ConnectSelectedAsync(); }
    [RelayCommand] private async Task ConnectThisServerAsync(ServerItemViewModel? server) { if (server is null) return; SelectedServer = server; await ConnectSelectedAsync(); }

    /// <summary>
    /// The premium check reads the flag from RefreshMembershipAsync. Settings are normalized before
    /// StartAsync, so the core gets clamped, distinct ports. On failure the exception text becomes
    /// the status. The finally block refreshes indicators and summaries, so the live ports show up.
    /// </summary>
    private async Task ConnectSelectedAsync()
    {
        if (SelectedServer is null) { StatusMessage = "Choose a server to connect to."; return; }
        // Premium servers connect only while the membership refresh has verified them.
        if (SelectedServer.Profile.SourceId == PremiumServers.SourceId && !_premiumConnectionVerified)
        {
            StatusMessage = "Premium servers need an active DORDAREN membership.";
            return;
        }
        IsBusy = true;
        StatusMessage = "Connecting to " + SelectedServer.Name + "…";
        try
        {
            NormalizeSettings();
            await _core.StartAsync(SelectedServer.Profile, Settings);
            ConnectionStatus = "Connected";
            StatusMessage = "Connected to " + SelectedServer.Name + ".";
            StartDurationTimer();
        }
        catch (Exception ex)
        {
            ConnectionStatus = "Disconnected";
            StatusMessage = ex.Message;
            StopDurationTimer();
        }
        finally { IsBusy = false; RefreshConnectionIndicators(); RefreshSettingsSummaries(); }
    }

    /// <summary>
    /// The mode is read before StopAsync so the message describes the connection that was running.
    /// The duration timer and indicators are reset even when stopping fails.
    /// </summary>
    private async Task DisconnectAsync()
    {
        var activeMode = _core.ActiveConnectionMode;
        IsBusy = true;
        StatusMessage = "Disconnecting…";
        try
        {
            await _core.StopAsync();
            ConnectionStatus = "Disconnected";
            StatusMessage = activeMode == ConnectionMode.SystemProxy ? "Windows system proxy restored." : "Full-device tunnel disconnected.";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { IsBusy = false; StopDurationTimer(); RefreshConnectionIndicators(); }
    }

    /// <summary>
    /// Refused while connected. At most two proxy checks run at once, and each row is updated
    /// through the UI dispatcher because the measurement continuations may resume elsewhere.
    /// </summary>
    [RelayCommand]
    private async Task PingGroupAsync(SubscriptionGroupViewModel? group)
    {
        if (group is null || group.IsPinging)
            return;
        if (IsConnected)
        {
            StatusMessage = "Disconnect before checking proxy responses.";
            return;
        }

        group.IsPinging = true;
        StatusMessage = "Pinging " + group.Name + "…";
        // Disposed when the method exits, after every queued check has released it.
        using var gate = new SemaphoreSlim(2, 2);
        try
        {
            await Task.WhenAll(group.Servers.Select(async server =>
            {
                await gate.WaitAsync();
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() => server.IsPinging = true);
                    var result = await _latencyService.MeasureProxyResponseAsync(server.Profile, Settings);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        server.LatencyMs = result.Milliseconds;
                        server.ScanStatus = result.Message;
                        server.IsPinging = false;
                    });
                }
                finally { gate.Release(); }
            }));
        }
        finally { group.IsPinging = false; }
        // Reached only when no check threw; the group's pinging flag is cleared either way.
        StatusMessage = "Proxy response checks complete for " + group.Name + ".";
    }

    [RelayCommand]
    private async Task PingServerAsync(ServerItemViewModel? server)
    {
        if (server is null || server.IsPinging) return;
        if (IsConnected)
        {
            StatusMessage = "Disconnect before checking proxy responses.";
            return;
        }
        server.IsPinging = true;
        var result = await _latencyService.MeasureProxyResponseAsync(server.Profile, Settings);
        server.LatencyMs = result.Milliseconds;
        server.ScanStatus = result.Message;
        server.IsPinging = false;
        StatusMessage = server.Name + ": " + result.Message;
    }

    /// <summary>
    /// Groups are checked one after another. While connected, each call returns with the same
    /// message.
    /// </summary>
    [RelayCommand]
    private async Task PingAllAsync()
    {
        foreach (var group in Groups)
            await PingGroupAsync(group);
    }

    /// <summary>
    /// Runs only TCP reachability checks on direct and subscription rows, skipping rows checked
    /// within 5 minutes, four at a time. It then reorders each group by the results. Errors are
    /// logged and the row spinners cleared.
    /// </summary>
    private async Task CheckAddedServersAsync()
    {
        if (_checkingAddedServers) return;
        var groups = Groups.Where(group => group.Source?.Id != CommunityScanner.SourceId && group.Source?.Id != PremiumServers.SourceId).ToArray();
        var rows = groups.SelectMany(group => group.Servers)
            .Where(row => !_addedPingTimes.TryGetValue(row.Profile.Id, out var last) || DateTimeOffset.UtcNow - last > TimeSpan.FromMinutes(5)).ToArray();
        if (rows.Length == 0) return;
        _checkingAddedServers = true;
        using var gate = new SemaphoreSlim(4, 4);
        try
        {
            await Task.WhenAll(rows.Select(async row =>
            {
                await gate.WaitAsync();
                try
                {
                    await Dispatcher.UIThread.InvokeAsync(() => row.IsPinging = true);
                    var latency = await _latencyService.MeasureAsync(row.Profile, 2);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        row.LatencyMs = latency;
                        row.IsTcpOnly = latency.HasValue;
                        row.ScanStatus = latency is null ? "Timeout" : "Reachable · proxy unverified";
                        row.IsPinging = false;
                        _addedPingTimes[row.Profile.Id] = DateTimeOffset.UtcNow;
                    });
                }
                finally { gate.Release(); }
            }));
            foreach (var group in groups)
            {
                // Rows with latency from 1 to 1999 ms come first, then the rest by latency with
                // missing values last. For 300, none, 2500 and 80 ms the order is 80, 300, 2500,
                // none.
                var sorted = group.Servers.OrderBy(row => row.LatencyMs is > 0 and < 2000 ? 0 : 1)
                    .ThenBy(row => row.LatencyMs ?? int.MaxValue).ToArray();
                // Moves rows in place instead of rebuilding, so the same row objects and the
                // selection survive. Each Move puts sorted[index] at index, and earlier positions
                // are already final.
                for (var index = 0; index < sorted.Length; index++)
                {
                    var current = group.Servers.IndexOf(sorted[index]);
                    if (current != index) group.Servers.Move(current, index);
                }
            }
        }
        catch (Exception ex) { _logs.Add("Added-server reachability check failed: " + ex.Message, "Info"); foreach (var row in rows) row.IsPinging = false; }
        finally { _checkingAddedServers = false; }
    }

    /// <summary>
    /// Clears the error and the input each time it opens.
    /// </summary>
    [RelayCommand] private void OpenImport() { ImportError = ""; ImportInput = ""; IsImportOpen = true; }
    [RelayCommand] private void CloseImport() => IsImportOpen = false;
    [RelayCommand]
    private async Task ImportAsync()
    {
        // An absolute http or https URL is fetched as a subscription; any other text is parsed as
        // pasted links. Errors stay in the open dialog.
        var value = ImportInput.Trim();
        if (value.Length == 0) { ImportError = "Paste a share link, subscription URL, or encoded server list."; return; }
        IsBusy = true;
        ImportError = "";
        try
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
                await ImportSubscriptionAsync(value);
            else
                ImportDirect(value);
            ImportInput = "";
            IsImportOpen = false;
            RebuildGroups(_state.SelectedProfileId);
            await SaveAsync();
            StatusMessage = "Import complete.";
        }
        catch (Exception ex) { ImportError = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Matches an existing subscription by URL, ignoring letter case and fragment, and reuses its
    /// Id. A re-import therefore replaces that source's profiles instead of creating a second
    /// source. Each imported profile is stamped with the source id and name.
    /// </summary>
    private async Task ImportSubscriptionAsync(string url)
    {
        var imported = await _subscriptionImporter.ImportAsync(url, Settings);
        var existing = _state.Subscriptions.FirstOrDefault(item => string.Equals(NormalizeUrl(item.Url), NormalizeUrl(url), StringComparison.OrdinalIgnoreCase));
        var source = existing ?? new SubscriptionSource();
        source.Name = imported.SuggestedName;
        source.Url = url;
        source.LastUpdated = DateTimeOffset.UtcNow;
        source.ServerCount = imported.Profiles.Count;
        source.Usage = imported.Usage;
        if (existing is null) _state.Subscriptions.Add(source);
        _state.Profiles.RemoveAll(profile => profile.SourceId == source.Id);
        foreach (var profile in imported.Profiles)
        {
            profile.SourceId = source.Id;
            profile.SourceName = source.Name;
            _state.Profiles.Add(profile);
        }
    }

    /// <summary>
    /// Skips links that already exist or repeat within the input, comparing RawLink exactly.
    /// </summary>
    private void ImportDirect(string input)
    {
        var profiles = ConfigurationParser.ParseMany(input);
        var existing = _state.Profiles.Select(profile => profile.RawLink).ToHashSet(StringComparer.Ordinal);
        foreach (var profile in profiles)
            if (existing.Add(profile.RawLink)) _state.Profiles.Add(profile);
    }

    /// <summary>
    /// The premium group refreshes the membership and the public group re-runs the scan. Other
    /// groups re-fetch their URL and replace their profiles, and failures appear in the status.
    /// </summary>
    [RelayCommand]
    private async Task RefreshGroupAsync(SubscriptionGroupViewModel? group)
    {
        if (group?.Source is null || group.IsRefreshing) return;
        if (group.Source.Id == PremiumServers.SourceId)
        {
            await RefreshMembershipAsync();
            return;
        }
        if (group.Source.Id == CommunityScanner.SourceId)
        {
            await ScanPublicAsync();
            return;
        }
        group.IsRefreshing = true;
        StatusMessage = "Updating " + group.Name + "…";
        try
        {
            var imported = await _subscriptionImporter.ImportAsync(group.Source.Url, Settings);
            group.Source.Name = imported.SuggestedName;
            group.Source.LastUpdated = DateTimeOffset.UtcNow;
            group.Source.ServerCount = imported.Profiles.Count;
            group.Source.Usage = imported.Usage;
            _state.Profiles.RemoveAll(profile => profile.SourceId == group.Source.Id);
            foreach (var profile in imported.Profiles)
            {
                profile.SourceId = group.Source.Id;
                profile.SourceName = group.Source.Name;
                _state.Profiles.Add(profile);
            }
            RebuildGroups(_state.SelectedProfileId);
            await SaveAsync();
            StatusMessage = "Updated " + group.Name + ".";
        }
        catch (Exception ex) { StatusMessage = ex.Message; }
        finally { group.IsRefreshing = false; }
    }

    /// <summary>
    /// Validation errors are thrown as ArgumentException for the caller to show. The URL must be
    /// unique, ignoring letter case and fragment, among the other subscriptions. Saving renames the
    /// stored profiles but does not fetch servers.
    /// </summary>
    public async Task EditGroupAsync(SubscriptionGroupViewModel group, string name, string url)
    {
        if (group.Source is null || group.IsRefreshing) return;
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Enter a subscription name.");
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("Enter a valid HTTP or HTTPS subscription URL.");
        if (_state.Subscriptions.Any(source => source.Id != group.Source.Id
            && string.Equals(NormalizeUrl(source.Url), NormalizeUrl(url.Trim()), StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("That subscription already exists.");
        group.Source.Name = name.Trim();
        group.Source.Url = url.Trim();
        foreach (var profile in _state.Profiles.Where(profile => profile.SourceId == group.Source.Id))
            profile.SourceName = group.Source.Name;
        RebuildGroups(_state.SelectedProfileId);
        await SaveAsync();
        StatusMessage = "Subscription saved. Choose Update to fetch its servers.";
    }

    /// <summary>
    /// Disconnects first if the active profile belongs to this source. It clears the selection if
    /// it belonged too, so RebuildGroups picks the first remaining server.
    /// </summary>
    public async Task DeleteGroupAsync(SubscriptionGroupViewModel group)
    {
        if (group.Source is null || group.IsRefreshing) return;
        var ids = _state.Profiles.Where(profile => profile.SourceId == group.Source.Id).Select(profile => profile.Id).ToHashSet();
        if (ids.Contains(_core.ActiveProfileId ?? Guid.Empty)) await DisconnectAsync();
        _state.Profiles.RemoveAll(profile => profile.SourceId == group.Source.Id);
        _state.Subscriptions.RemoveAll(source => source.Id == group.Source.Id);
        if (ids.Contains(_state.SelectedProfileId ?? Guid.Empty)) _state.SelectedProfileId = null;
        RebuildGroups(_state.SelectedProfileId);
        await SaveAsync();
        StatusMessage = "Subscription and its servers deleted.";
    }

    [RelayCommand]
    private async Task RefreshAllAsync()
    {
        // ToList snapshots the groups, because each refresh rebuilds Groups during the loop.
        foreach (var group in Groups.Where(item => item.IsSubscription).ToList()) await RefreshGroupAsync(group);
    }

    /// <summary>
    /// Before initialization it does nothing, so window activation cannot refresh ahead of startup.
    /// </summary>
    public Task RefreshMembershipOnActivationAsync() => _initialized
        ? RefreshMembershipAsync()
        : Task.CompletedTask;

    /// <summary>
    /// An unverified status updates only the message and leaves HasMembership and the premium list
    /// as they were. When verified, it loads the premium list for active members and disconnects an
    /// active premium profile whose RawLink is no longer listed. It then merges and saves. A
    /// pricing failure is ignored.
    /// </summary>
    [RelayCommand]
    private async Task RefreshMembershipAsync()
    {
        if (_refreshingMembership) return;
        _refreshingMembership = true;
        _premiumConnectionVerified = false;
        try
        {
            var membership = await _membership.GetStatusAsync();
            if (!membership.Verified)
            {
                MembershipMessage = membership.Message;
                return;
            }
            HasMembership = membership.IsActive;
            MembershipMessage = membership.Message;

            // An inactive membership leaves this list empty, and the empty list is what gets
            // merged.
            IReadOnlyList<ProxyProfile> premium = Array.Empty<ProxyProfile>();
            if (membership.IsActive)
            {
                try { premium = await _membership.GetPremiumServersAsync(); }
                catch { MembershipMessage = "Membership is active, but the Premium server list could not be loaded. Refresh membership to try again."; return; }
            }
            _premiumConnectionVerified = membership.IsActive && premium.Count > 0;

            var active = _state.Profiles.FirstOrDefault(p => p.Id == _core.ActiveProfileId);
            if (active?.SourceId == PremiumServers.SourceId
                && !premium.Any(p => p.RawLink == active.RawLink))
                await DisconnectAsync();

            PremiumServers.MergeIntoState(_state, premium);
            RebuildGroups(_state.SelectedProfileId);
            await SaveAsync();

            try
            {
                var offers = await _membership.GetOffersAsync();
                MonthlyPrice = offers.MonthlyPrice;
                YearlyPrice = offers.YearlyPrice;
            }
            catch { /* A temporary pricing response should not hide account state. */ }
        }
        finally { _refreshingMembership = false; }
    }

    [RelayCommand]
    private async Task SignOutMembershipAsync()
    {
        // A failed server sign-out still refreshes, so the local state reflects the result.
        try { await _membership.SignOutAsync(); }
        catch { StatusMessage = "Signed out locally. Server sign-out could not be confirmed."; }
        await RefreshMembershipAsync();
    }

    /// <summary>
    /// Restore refreshes first, then runs the restore flow of the purchase service.
    /// </summary>
    [RelayCommand] private async Task RestoreMembershipAsync() { await RefreshMembershipAsync(); await PurchaseMembershipAsync("restore"); }
    [RelayCommand] private async Task OpenMembershipAsync() => await PurchaseMembershipAsync("account");
    [RelayCommand] private async Task OpenPlansAsync() => await PurchaseMembershipAsync("plans");
    [RelayCommand] private async Task PurchaseMonthlyAsync() => await PurchaseMembershipAsync("monthly");
    [RelayCommand] private async Task PurchaseYearlyAsync() => await PurchaseMembershipAsync("yearly");

    /// <summary>
    /// Refused while busy. When the service reports a pending link, the timer is reset to 5 seconds
    /// and restarted so the link is polled quickly. An active result triggers a full refresh.
    /// </summary>
    private async Task PurchaseMembershipAsync(string productId)
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            var status = await _membership.PurchaseAsync(productId);
            if (_membership.IsLinkPending) { _membershipTimer.Interval = TimeSpan.FromSeconds(5); _membershipTimer.Start(); }
            HasMembership = status.IsActive;
            MembershipMessage = status.Message;
            StatusMessage = status.Message;
            if (status.IsActive) await RefreshMembershipAsync();
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Skipped while scanning or busy. Live updates add rows as they arrive; the final result is
    /// merged into _state and saved. An InvalidDataException message is shown as is, and any other
    /// error becomes a generic message.
    /// </summary>
    [RelayCommand]
    private async Task ScanPublicAsync()
    {
        if (IsScanning || IsBusy) return;
        IsScanning = true;
        ScanMessage = "Fetching public feeds…";
        try
        {
            var publicGroup = Groups.FirstOrDefault(group => group.Source?.Id == CommunityScanner.SourceId);
            // Existing public rows are keyed by configuration so live updates reuse them instead
            // of adding duplicates.
            var publicRows = publicGroup?.Servers.ToDictionary(server => CommunityScanner.ConfigurationKey(server.Profile), StringComparer.Ordinal)
                ?? new Dictionary<string, ServerItemViewModel>(StringComparer.Ordinal);
            var liveOffset = 0;
            var progress = new Progress<string>(message => ScanMessage = message);
            // Progress<T> created here posts callbacks to the UI context. The IsScanning check
            // drops updates that arrive after the scan has ended.
            var liveResults = new Progress<CommunityScanUpdate>(update =>
            {
                if (!IsScanning || update.Profiles.Count == 0) return;
                if (publicGroup is null)
                {
                    var source = new SubscriptionSource { Id = CommunityScanner.SourceId, Name = "Public servers", Url = "" };
                    publicGroup = new SubscriptionGroupViewModel(source, []);
                    Groups.Add(publicGroup);
                    OnPropertyChanged(nameof(VisibleGroups));
                }
                var addedThisUpdate = 0;
                var processed = 0;
                // Each update processes at most 150 profiles, starting at liveOffset and wrapping
                // around, and adds at most 50 new rows. With 400 profiles the windows start at 0,
                // 150 and 300, and the third wraps so the offset becomes 50.
                for (; processed < Math.Min(150, update.Profiles.Count); processed++)
                {
                    var profile = update.Profiles[(liveOffset + processed) % update.Profiles.Count];
                    var key = CommunityScanner.ConfigurationKey(profile);
                    if (!publicRows.TryGetValue(key, out var row))
                    {
                        // Once 50 rows are added, unseen profiles are skipped, but known rows
                        // still get their status.
                        if (addedThisUpdate >= 50) continue;
                        row = new ServerItemViewModel(profile);
                        publicRows.Add(key, row);
                        publicGroup.AddServer(row);
                        addedThisUpdate++;
                    }
                    // A measured latency wins over "checked" and "still testing", and sets the
                    // TCP-only flag.
                    var status = update.CheckedKeys.Contains(key) ? "No TCP response" : "Testing…";
                    if (update.Latencies.TryGetValue(key, out var latency))
                    {
                        if (row.LatencyMs != latency) row.LatencyMs = latency;
                        if (!row.IsTcpOnly) row.IsTcpOnly = true;
                        status = "Reachable · proxy unverified";
                    }
                    if (row.ScanStatus != status) row.ScanStatus = status;
                }
                liveOffset = (liveOffset + processed) % update.Profiles.Count;
            });
            // Passes the stored profiles and, when connected, the live system proxy port. default
            // means the scan cannot be cancelled from here.
            var result = await _communityScanner.ScanAsync(
                Settings, progress, default, _state.Profiles, false, IsConnected ? _core.ActiveSystemProxyPort : null, liveResults);
            // An empty result leaves the saved public servers in place, as the message notes.
            if (result.Profiles.Count > 0)
            {
                CommunityScanner.MergeIntoState(_state, result.Profiles, IsConnected ? _core.ActiveProfileId : null);
                RebuildGroups(_state.SelectedProfileId);
            }
            // RebuildGroups created new rows, so the final statuses are re-applied from
            // LocalResponseMs by configuration key.
            var checkedServers = result.Profiles.Count > 0
                ? Groups.Where(group => group.Source?.Id == CommunityScanner.SourceId).SelectMany(group => group.Servers)
                : [];
            foreach (var server in checkedServers)
            {
                server.ScanStatus = "No TCP response";
                if (result.LocalResponseMs?.TryGetValue(CommunityScanner.ConfigurationKey(server.Profile), out var milliseconds) == true)
                {
                    server.LatencyMs = milliseconds;
                    server.IsTcpOnly = true;
                    server.ScanStatus = "Reachable · proxy unverified";
                }
            }
            await SaveAsync();
            ScanMessage = $"Scanned {DateTimeOffset.Now:g} — {result.Profiles.Count} discovered from {result.SourcesOk} source families; {result.EndpointsReachable} TCP endpoints under 2,000 ms, fastest first. Proxy traffic is unverified.";
            if (result.Profiles.Count == 0) ScanMessage += " Saved public servers retained.";
            StatusMessage = ScanMessage;
        }
        catch (Exception ex)
        {
            ScanMessage = ex is InvalidDataException ? ex.Message : "The public scan could not complete. Try again later.";
            StatusMessage = ScanMessage;
        }
        finally { IsScanning = false; }
    }

    [RelayCommand]
    private void CopyServerAddress(ServerItemViewModel? server)
    {
        // The address goes to the view through CopyRequested; a null server does nothing.
        if (server is not null)
            CopyRequested?.Invoke(this, server.Address);
    }

    [RelayCommand]
    private void CopyShareLink(ServerItemViewModel? server)
    {
        if (server is not null)
            CopyRequested?.Invoke(this, server.Profile.RawLink);
    }

    [RelayCommand]
    private void RequestDelete(ServerItemViewModel? server)
    {
        // Only records the server and opens the dialog; ConfirmDeleteAsync does the removal.
        if (server is null) return;
        PendingDelete = server;
        IsDeleteConfirmationOpen = true;
    }

    [RelayCommand] private void CancelDelete() { PendingDelete = null; IsDeleteConfirmationOpen = false; }
    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        // Disconnects first if this profile is live, and clears the stored selection so the
        // rebuild picks another server.
        if (PendingDelete is null) return;
        if (_core.ActiveProfileId == PendingDelete.Profile.Id) await DisconnectAsync();
        var removedId = PendingDelete.Profile.Id;
        _state.Profiles.RemoveAll(profile => profile.Id == removedId);
        if (_state.SelectedProfileId == removedId) _state.SelectedProfileId = null;
        PendingDelete = null;
        IsDeleteConfirmationOpen = false;
        RebuildGroups(_state.SelectedProfileId);
        await SaveAsync();
        StatusMessage = "Server deleted.";
    }

    [RelayCommand]
    private void RegenerateLanPassword()
    {
        // Raising Settings refreshes the bindings. The running proxy keeps the old password until
        // reconnecting.
        Settings.LanProxyPassword = CreateLanPassword();
        OnPropertyChanged(nameof(Settings));
        StatusMessage = "A new LAN proxy password was generated and saved automatically. Reconnect to apply it.";
    }

    [RelayCommand]
    private void CopyLanProxyDetails()
    {
        // Normalizes first so the username, password and ports in the copied text are the ones a
        // connection would use.
        NormalizeSettings();
        var port = _core.ActiveLanProxyPort ?? Settings.LanProxyPort;
        var endpoint = GetPrimaryIpv4Address();
        CopyRequested?.Invoke(this,
            $"DORDAREN LAN proxy\nHost: {endpoint}\nPort: {port}\nType: HTTP or SOCKS5\nUsername: {Settings.LanProxyUsername}\nPassword: {Settings.LanProxyPassword}");
        StatusMessage = "LAN proxy details copied. Share them only with people you trust.";
    }

    [RelayCommand] private void BrowseCore() => BrowseCoreRequested?.Invoke(this, EventArgs.Empty);
    public async Task SetCorePathAsync(string path)
    {
        // A wrong executable clears the stored path instead of keeping it, so detection falls back
        // to the bundled engine.
        if (!CoreProcessManager.IsSingBoxExecutable(path))
        {
            Settings.CorePath = "";
            await SaveAsync();
            UpdateCoreStatus();
            StatusMessage = "Choose sing-box.exe (TUN mode only), not " + Path.GetFileName(path) + ".";
            return;
        }
        Settings.CorePath = path;
        await SaveAsync();
        UpdateCoreStatus();
        StatusMessage = "sing-box engine selected.";
    }
    /// <summary>
    /// An empty path makes ResolveCorePath search on its own; null means no sing-box was found.
    /// </summary>
    [RelayCommand] private async Task AutoDetectCoreAsync() { Settings.CorePath = ""; await SaveAsync(); UpdateCoreStatus(); StatusMessage = CoreProcessManager.ResolveCorePath("") is null ? "The bundled sing-box engine could not be prepared. Reinstall the complete DORDAREN package." : "sing-box was detected automatically for TUN mode."; }
    [RelayCommand]
    private void OpenStartupSettings()
    {
        if (!OperatingSystem.IsWindows())
            return;
        // The startup-apps settings page is opened through the shell; failures go to the status
        // line.
        try { Process.Start(new ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true }); }
        catch (Exception ex) { StatusMessage = "Could not open Windows startup settings: " + ex.Message; }
    }

    [RelayCommand]
    private void OpenSupport()
    {
        // Opens a mail link through the shell; if nothing handles it, the status line shows the
        // address instead.
        try { Process.Start(new ProcessStartInfo("mailto:support@vendor.example?subject=DORDAREN%20Windows%20support") { UseShellExecute = true }); }
        catch { StatusMessage = "Email support at support@vendor.example. No default email app could be opened."; }
    }
    [RelayCommand] private void ClearLogs() => Logs.Clear();

    /// <summary>
    /// Keeps each group's expanded state, keyed by source id with Guid.Empty for the direct group,
    /// and each profile's latency across the rebuild. Direct imports come first, then sources by
    /// name ignoring case. The selection falls back to the first server when the id is gone.
    /// </summary>
    private void RebuildGroups(Guid? selectedId)
    {
        var expanded = Groups.ToDictionary(g => g.Source?.Id ?? Guid.Empty, g => g.IsExpanded);
        var latencies = Groups.SelectMany(g => g.Servers).ToDictionary(s => s.Profile.Id, s => s.LatencyMs);
        Groups.Clear();
        var direct = _state.Profiles.Where(profile => profile.SourceId is null).ToList();
        if (direct.Count > 0) Groups.Add(new(null, direct));
        foreach (var source in _state.Subscriptions.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var profiles = _state.Profiles.Where(profile => profile.SourceId == source.Id).ToList();
            Groups.Add(new(source, profiles));
        }
        foreach (var group in Groups)
        {
            // Groups seen for the first time start expanded.
            group.IsExpanded = expanded.GetValueOrDefault(group.Source?.Id ?? Guid.Empty, true);
            foreach (var server in group.Servers) server.LatencyMs = latencies.GetValueOrDefault(server.Profile.Id);
        }
        var selected = Groups.SelectMany(group => group.Servers).FirstOrDefault(server => server.Profile.Id == selectedId)
            ?? Groups.SelectMany(group => group.Servers).FirstOrDefault();
        SelectedServer = selected;
        // Written back so _state never keeps the id of a removed profile.
        _state.SelectedProfileId = SelectedServer?.Profile.Id;
        OnPropertyChanged(nameof(VisibleGroups));
        OnPropertyChanged(nameof(EmptyMessage));
        OnPropertyChanged(nameof(HasSelectedServer));
        RefreshConnectionIndicators();
    }

    private void OnSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        // Ignores changes during startup and while normalization runs.
        if (!_initialized || _suppressSettingsAutoSave)
            return;

        // Keep visible summaries in sync even when the Settings UI is changed directly elsewhere.
        RefreshSettingsSummaries();
        UpdateCoreStatus();
        ScheduleSettingsSave(eventArgs.PropertyName);
    }

    /// <summary>
    /// Records whether startup or the timer needs updating, then replaces the debounce token. Only
    /// the last change within 350 ms reaches the save.
    /// </summary>
    private void ScheduleSettingsSave(string? propertyName)
    {
        _pendingStartupUpdate |= propertyName == nameof(AppSettings.LaunchAtLogin);
        _pendingSubscriptionTimerUpdate |= propertyName is nameof(AppSettings.AutoUpdateSubscriptions)
            or nameof(AppSettings.AutoUpdateIntervalMinutes);

        _settingsSaveDebounce?.Cancel();
        _settingsSaveDebounce?.Dispose();
        _settingsSaveDebounce = new CancellationTokenSource();
        _ = SaveSettingsAfterDelayAsync(propertyName, _settingsSaveDebounce.Token);
    }

    /// <summary>
    /// A newer change cancels the delay, and the exception is swallowed. After the delay it
    /// normalizes with autosave suppressed, applies pending startup and timer changes, then saves;
    /// errors go to the status.
    /// </summary>
    private async Task SaveSettingsAfterDelayAsync(string? propertyName, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(350, cancellationToken);
            _suppressSettingsAutoSave = true;
            try { NormalizeSettings(); }
            finally { _suppressSettingsAutoSave = false; }

            if (_pendingStartupUpdate)
            {
                WindowsStartupManager.SetEnabled(Settings.LaunchAtLogin);
                _pendingStartupUpdate = false;
            }
            if (_pendingSubscriptionTimerUpdate)
            {
                StartSubscriptionUpdateTimer();
                _pendingSubscriptionTimerUpdate = false;
            }

            await SaveAsync();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusMessage = "A setting could not be saved automatically: " + ex.Message; }
    }

    /// <summary>
    /// Every write of _state goes through the lock, so saves never overlap.
    /// </summary>
    private async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        await _saveLock.WaitAsync(cancellationToken);
        try { await _stateStore.SaveAsync(_state, cancellationToken); }
        finally { _saveLock.Release(); }
    }
    /// <summary>
    /// System proxy mode always uses the bundled proxy engine. TUN resolves sing-box and labels the
    /// path as bundled or custom, or reports it missing.
    /// </summary>
    private void UpdateCoreStatus()
    {
        if (!OperatingSystem.IsWindows())
        {
            CoreStatus = "Not running on Windows";
            return;
        }
        if (Settings.ConnectionMode == ConnectionMode.SystemProxy)
        {
            CoreStatus = "Bundled proxy engine ready • Xray 26.6.27"
                + "\n" + BundledXrayInstaller.ExecutablePath;
            return;
        }
        var path = CoreProcessManager.ResolveCorePath(Settings.CorePath);
        CoreStatus = path is null ? "sing-box not detected" : BundledCoreInstaller.IsBundledPath(path) ? "Bundled engine ready • sing-box 1.14.0" + "\n" + path : "Custom engine ready • sing-box.exe\n" + path;
    }
    /// <summary>
    /// Restarting resets the clock. A pool-thread timer ticks every second and posts the formatted
    /// time to the UI. The hours use TotalHours, so 3725 seconds show 01:02:05 and 26 hours show
    /// 26:00:00.
    /// </summary>
    private void StartDurationTimer()
    {
        StopDurationTimer();
        _connectedAt = DateTimeOffset.Now;
        _durationTimer = new CancellationTokenSource();
        var token = _durationTimer.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
                while (await timer.WaitForNextTickAsync(token))
                {
                    var elapsed = DateTimeOffset.Now - (_connectedAt ?? DateTimeOffset.Now);
                    Dispatcher.UIThread.Post(() => ConnectionDuration = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}");
                }
            }
            catch (OperationCanceledException) { }
        }, token);
    }
    private void StopDurationTimer()
    {
        // Cancelling the token ends the timer loop, and the label resets to zero.
        _durationTimer?.Cancel(); _durationTimer?.Dispose(); _durationTimer = null; _connectedAt = null;
        ConnectionDuration = "00:00:00";
    }

    private void RefreshConnectionIndicators()
    {
        // A row shows connected only when the core runs that exact profile.
        foreach (var server in Groups.SelectMany(group => group.Servers))
            server.IsConnected = IsConnected && _core.ActiveProfileId == server.Profile.Id;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ConnectButtonText));
    }

    public void UpdateWindowPlacement(int x, int y, double width, double height)
    {
        // Ignored when saving the position is off; the size never drops below 320 by 240.
        if (!Settings.SaveWindowPosition) return;
        Settings.WindowX = x;
        Settings.WindowY = y;
        Settings.WindowWidth = Math.Max(320, width);
        Settings.WindowHeight = Math.Max(240, height);
    }

    private void NormalizeSettings()
    {
        if (!SupportsFullDeviceTunnel && Settings.ConnectionMode == ConnectionMode.FullDeviceTunnel)
            Settings.ConnectionMode = ConnectionMode.SystemProxy;
        // Ports are kept from 1024 to 65535, and SOCKS is moved off the HTTP port. HTTP 9000 with
        // SOCKS 9000 gives SOCKS 9001; both at 65535 give SOCKS 65534.
        Settings.SystemProxyPort = Math.Clamp(Settings.SystemProxyPort, 1024, 65535);
        Settings.SocksProxyPort = Math.Clamp(Settings.SocksProxyPort, 1024, 65535);
        Settings.LanProxyPort = Math.Clamp(Settings.LanProxyPort, 1024, 65535);
        while (Settings.SocksProxyPort == Settings.SystemProxyPort)
            Settings.SocksProxyPort = Settings.SocksProxyPort == 65535 ? 65534 : Settings.SocksProxyPort + 1;
        // The LAN port must differ from both local ports, so the loop may run twice. For example,
        // with HTTP 8000, SOCKS 8001 and LAN 8000, LAN becomes 8001 and then 8002. Once it reaches
        // 65535 it keeps stepping down, so HTTP 65535 and SOCKS 65534 leave LAN at 65533.
        var lanStep = 1;
        while (Settings.LanProxyPort == Settings.SystemProxyPort || Settings.LanProxyPort == Settings.SocksProxyPort)
        {
            if (Settings.LanProxyPort == 65535) lanStep = -1;
            Settings.LanProxyPort += lanStep;
        }
        // The timeout stays from 1 to 15 seconds. A stored MTU of exactly 9000 becomes 1400, while
        // other values are clamped to 1280 through 9000.
        Settings.PingTimeoutSeconds = Math.Clamp(Settings.PingTimeoutSeconds, 1, 15);
        if (Settings.Mtu == 9000) Settings.Mtu = 1400;
        Settings.Mtu = Math.Clamp(Settings.Mtu, 1280, 9000);
        Settings.MultiplexMaxConnections = Math.Clamp(Settings.MultiplexMaxConnections, 1, 64);
        Settings.MultiplexMinStreams = Math.Clamp(Settings.MultiplexMinStreams, 1, 1024);
        // The update interval stays from 15 minutes to 10080, which is seven days. A blank
        // username becomes the default, and a blank password gets a new random one.
        Settings.AutoUpdateIntervalMinutes = Math.Clamp(Settings.AutoUpdateIntervalMinutes, 15, 10080);
        Settings.LanProxyUsername = string.IsNullOrWhiteSpace(Settings.LanProxyUsername)
            ? "dordaren"
            : Settings.LanProxyUsername.Trim();
        if (string.IsNullOrWhiteSpace(Settings.LanProxyPassword))
            Settings.LanProxyPassword = CreateLanPassword();
    }

    private static string CreateLanPassword()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant();

    /// <summary>
    /// Takes the first IPv4 address on any adapter that is up and not loopback, in enumeration
    /// order. It returns placeholder text when none exists or the lookup throws.
    /// </summary>
    private static string GetPrimaryIpv4Address()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up
                    && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(address => address.Address)
                .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(address))
                ?.ToString() ?? "your-PC-IP";
        }
        catch { return "your-PC-IP"; }
    }

    /// <summary>
    /// Whole days come first, then whole hours, then minutes: 1440 gives "day", 2880 "2 days", 180
    /// "3 hours" and 90 "90 minutes".
    /// </summary>
    private static string FormatInterval(int minutes) => minutes >= 1440 && minutes % 1440 == 0
        ? (minutes == 1440 ? "day" : $"{minutes / 1440} days")
        : minutes >= 60 && minutes % 60 == 0 ? (minutes == 60 ? "hour" : $"{minutes / 60} hours") : $"{minutes} minutes";

    /// <summary>
    /// These summaries are computed, so each settings change raises all of them.
    /// </summary>
    private void RefreshSettingsSummaries()
    {
        OnPropertyChanged(nameof(RoutingSummary));
        OnPropertyChanged(nameof(DnsSummary));
        OnPropertyChanged(nameof(MultiplexSummary));
        OnPropertyChanged(nameof(LanProxySummary));
        OnPropertyChanged(nameof(SubscriptionUpdateSummary));
    }

    /// <summary>
    /// Always stops the old timer. A new one runs only after startup and when auto-update is on;
    /// each tick posts the update to the UI thread.
    /// </summary>
    private void StartSubscriptionUpdateTimer()
    {
        StopSubscriptionUpdateTimer();
        if (!Settings.AutoUpdateSubscriptions || !_initialized) return;
        _subscriptionUpdateTimer = new CancellationTokenSource();
        var token = _subscriptionUpdateTimer.Token;
        var interval = TimeSpan.FromMinutes(Math.Clamp(Settings.AutoUpdateIntervalMinutes, 15, 10080));
        _ = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(interval);
                while (await timer.WaitForNextTickAsync(token))
                    Dispatcher.UIThread.Post(() => _ = RunScheduledSubscriptionUpdateAsync());
            }
            catch (OperationCanceledException) { }
        }, token);
    }

    private async Task RunScheduledSubscriptionUpdateAsync()
    {
        // Skipped while busy or when there are no subscription groups.
        if (IsBusy || Groups.All(group => !group.IsSubscription)) return;
        StatusMessage = "Scheduled subscription update started…";
        await RefreshAllAsync();
    }

    private void StopSubscriptionUpdateTimer()
    {
        _subscriptionUpdateTimer?.Cancel();
        _subscriptionUpdateTimer?.Dispose();
        _subscriptionUpdateTimer = null;
    }

    /// <summary>
    /// Drops only the fragment, so two links differing only after "#" compare equal. Text that does
    /// not parse as an absolute URL is returned unchanged.
    /// </summary>
    private static string NormalizeUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return value;
        return new UriBuilder(uri) { Fragment = "" }.Uri.AbsoluteUri;
    }
}
