/*
 * Hosts the main window: it turns view-model requests into clipboard writes and file picks, builds
 * context menus and a modal group dialog in code, and forwards row and button clicks to view-model
 * commands. Server rows use a press-and-hold gesture: a press starts a timer, moving or releasing
 * cancels it, and a hold that completes toggles the connection and suppresses the click that
 * follows. A title-bar close hides or minimizes the window. Only an explicit exit, or another
 * close reason, saves the window placement, awaits view-model shutdown and then closes for real.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DORDAREN.Windows.Services;
using DORDAREN.Windows.ViewModels;

namespace DORDAREN.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The current DataContext as a MainViewModel; handlers return early while it is null.
    /// </summary>
    private MainViewModel? _viewModel;
    /// <summary>
    /// Set when shutdown starts, so close requests that arrive while ShutdownAsync is awaited are
    /// cancelled and ignored.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Separates an explicit exit from a title-bar close, which only hides or minimizes the window.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Lets the final Close() call made by OnClosing pass through without being cancelled again.
    /// </summary>
    private bool _shutdownComplete;
    /// <summary>
    /// Makes OnOpened run once and keeps Activated from refreshing membership before the first
    /// open.
    /// </summary>
    private bool _openedOnce;
    /// <summary>
    /// Owned by the latest scroll animation; starting a new one cancels the old so two animations
    /// never fight over the offset.
    /// </summary>
    private System.Threading.CancellationTokenSource? _sourceScroll;
    /// <summary>
    /// Shared by the pressed, moved, released and capture-lost handlers of every server row, so
    /// only one hold timer is live at a time.
    /// </summary>
    private System.Threading.CancellationTokenSource? _serverHold;
    private Point _holdStart;
    /// <summary>
    /// Set when a hold toggled the server, so the Click raised by the same release is ignored once.
    /// </summary>
    private bool _holdFired;
    /// <summary>
    /// Chooses whether a title-bar close hides the window (tray present) or minimizes it.
    /// </summary>
    public bool HasTrayIcon { get; set; }

    public void RestoreFromTray()
    {
        // Show comes first because a window hidden by OnClosing must be visible again before its
        // state and focus can take effect.
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }
    public void ExitApplication()
    {
        // The flag must be set before Close so OnClosing takes the shutdown path instead of
        // hiding.
        _exitRequested = true;
        Close();
    }
    public MainWindow()
    {
        InitializeComponent();
        DataTemplates.Add(new FuncDataTemplate<ServerItemViewModel>(BuildServerRow));
        DataTemplates.Add(new FuncDataTemplate<LogEntry>(BuildLogRow));
        BuildMainMenuContextMenu();
        // Sizes the window to the 1120x720 defaults before any settings exist; OnOpened fits it
        // again with saved placement.
        FitStartupWindow(restore: false);
        Opened += OnOpened;
        Closing += OnClosing;
        // Each reactivation after the first open asks the view model to refresh membership.
        Activated += async (_, _) =>
        {
            if (_openedOnce && _viewModel is not null)
            {
                await _viewModel.RefreshMembershipOnActivationAsync();
            }
        };
        DataContextChanged += OnDataContextChanged;
    }
    private void MoreClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button || _viewModel is null) { return; }

        // A fresh menu is built on each click and attached to the button so it opens anchored
        // there.
        var menu = new ContextMenu();
        void AddOption(string label, Action action)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        AddOption("Add server", () => _viewModel.OpenImportCommand.Execute(null));
        AddOption("Check all proxy responses", () => _viewModel.PingAllCommand.Execute(null));
        AddOption("Update all subscriptions", () => _viewModel.RefreshAllCommand.Execute(null));
        AddOption("Exit DORDAREN", ExitApplication);
        button.ContextMenu = menu;
        menu.Open(button);
    }
    private void AddServerClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.OpenImportCommand.Execute(null);
    }
    private async void SourceClick(object? sender, RoutedEventArgs e)
    {
        // Cancelling the previous token stops an animation that is still running before the new
        // one reads the offset.
        _sourceScroll?.Cancel();
        var scroll = _sourceScroll = new System.Threading.CancellationTokenSource();
        // Yielding lets pending layout run before positions are measured.
        await System.Threading.Tasks.Task.Yield();
        ServerPageScroll.UpdateLayout();
        var target = ServerGroupScroll.TranslatePoint(new Point(0, 0), ServerPageScroll);
        if (target is null || scroll.IsCancellationRequested)
        {
            return;
        }
        var start = ServerPageScroll.Offset.Y;
        var maximum = Math.Max(0, ServerPageScroll.Extent.Height - ServerPageScroll.Viewport.Height);
        // Aims 12 units above the group list and clamps to the scrollable range; e.g. start 0,
        // target 500, maximum 300 gives 300.
        var destination = Math.Clamp(start + target.Value.Y - 12, 0, maximum);
        const int frames = 12;
        for (var frame = 1; frame <= frames && !scroll.IsCancellationRequested; frame++)
        {
            var progress = frame / (double)frames;
            // Ease-out cubic: at frame 6 of 12, progress 0.5 gives 1 - 0.5^3 = 0.875 of the
            // distance.
            var eased = 1 - Math.Pow(1 - progress, 3);
            ServerPageScroll.Offset = new Vector(ServerPageScroll.Offset.X, start + (destination - start) * eased);
            if (frame < frames)
            {
                // Roughly 16 ms per frame; no delay follows the last frame, so the scroll takes
                // about 11 × 16 ms.
                await System.Threading.Tasks.Task.Delay(16);
            }
        }
    }
    private void OnDataContextChanged(object? sender, EventArgs eventArgs)
    {
        // Unsubscribing from the old view model first prevents duplicate callbacks and stops it
        // from holding this window.
        if (_viewModel is not null)
        {
            _viewModel.CopyRequested -= OnCopyRequested;
            _viewModel.BrowseCoreRequested -= OnBrowseCoreRequested;
        }

        _viewModel = DataContext as MainViewModel;
        if (_viewModel is not null)
        {
            _viewModel.CopyRequested += OnCopyRequested;
            _viewModel.BrowseCoreRequested += OnBrowseCoreRequested;
        }
    }
    private async void OnOpened(object? sender, EventArgs eventArgs)
    {
        if (_openedOnce) { return; }
        _openedOnce = true;
        if (_viewModel is null) { return; }
        // The native handle is passed before InitializeAsync; IntPtr.Zero is used when the
        // platform gives none.
        _viewModel.SetStoreWindowHandle(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);
        await _viewModel.InitializeAsync();
        // Fitted again once settings are loaded, restoring saved size and position only when
        // SaveWindowPosition is on.
        FitStartupWindow(restore: _viewModel.Settings.SaveWindowPosition);
        // Starts minimized only when the setting is on and the process was launched with a
        // case-insensitive "--startup" argument.
        if (_viewModel.Settings.StartMinimized &&
            Environment.GetCommandLineArgs().Any(arg =>
                string.Equals(arg, "--startup", StringComparison.OrdinalIgnoreCase)))
        {
            WindowState = WindowState.Minimized;
        }
    }
    /// <summary>
    /// Example: a 1920x1040 working area at scaling 1.5 is 1280x693.3 logical, so maxima are 1126.4
    /// and 564.3. The minimums become 900 and 540, and the size is clamped to 1120x564.3. That is
    /// 1680x895 pixels including the extra 32, so x = 120 from the area's left.
    /// </summary>
    private void FitStartupWindow(bool restore)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null) { return; }
        var area = screen.WorkingArea;
        var scale = screen.Scaling > 0 ? screen.Scaling : 1;
        // The 320 and 240 floors keep the maxima usable on tiny screens; Min in the next lines
        // keeps each minimum at or below its maximum, so Clamp cannot receive an inverted range.
        var maximumWidth = Math.Max(320, area.Width / scale * 0.88);
        var maximumHeight = Math.Max(240, area.Height / scale * 0.86 - 32);
        MinWidth = Math.Min(900, maximumWidth);
        MinHeight = Math.Min(540, maximumHeight);
        var savedWidth = restore && _viewModel is not null ? _viewModel.Settings.WindowWidth : 1120;
        var savedHeight = restore && _viewModel is not null ? _viewModel.Settings.WindowHeight : 720;
        // A non-finite saved size, such as NaN, falls back to the default before clamping.
        Width = Math.Clamp(double.IsFinite(savedWidth) ? savedWidth : 1120, MinWidth, maximumWidth);
        Height = Math.Clamp(double.IsFinite(savedHeight) ? savedHeight : 720, MinHeight, maximumHeight);
        // Width and Height are logical units while the working area is in pixels, so the size is
        // scaled before centering.
        var width = (int)Math.Ceiling(Width * scale);
        var height = (int)Math.Ceiling((Height + 32) * scale);
        var x = area.X + (area.Width - width) / 2;
        var y = area.Y + (area.Height - height) / 2;
        if (restore && _viewModel?.Settings.WindowX is { } savedX && _viewModel.Settings.WindowY is { } savedY)
        {
            // Saved coordinates are pulled back inside the working area; the Math.Max keeps the
            // upper bound at or above the lower when the window is wider than the area.
            x = Math.Clamp(savedX, area.X, Math.Max(area.X, area.Right - width));
            y = Math.Clamp(savedY, area.Y, Math.Max(area.Y, area.Bottom - height));
        }
        Position = new PixelPoint(x, y);
    }
    private async void OnClosing(object? sender, WindowClosingEventArgs eventArgs)
    {
        if (_shutdownComplete) { return; }
        // Only a user close with no exit request is turned into hide or minimize; other close
        // reasons fall through to shutdown.
        if (!_exitRequested && eventArgs.CloseReason == WindowCloseReason.WindowClosing)
        {
            eventArgs.Cancel = true;
            if (HasTrayIcon)
            {
                Hide();
            }
            else
            {
                WindowState = WindowState.Minimized;
            }
            return;
        }
        // An async handler cannot hold the event open, so the close is always cancelled here and
        // repeated after shutdown finishes.
        eventArgs.Cancel = true;
        if (_closing) { return; }
        _closing = true;
        if (_viewModel is not null)
        {
            // Placement is saved only in the Normal state, so minimized or maximized bounds are
            // never stored.
            if (WindowState == WindowState.Normal)
            {
                _viewModel.UpdateWindowPlacement(Position.X, Position.Y, Bounds.Width, Bounds.Height);
            }
            await _viewModel.ShutdownAsync();
        }
        _shutdownComplete = true;
        Close();
    }
    private void ExitClick(object? sender, RoutedEventArgs eventArgs)
    {
        ExitApplication();
    }
    private void ServerRowLoaded(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button row) { return; }
        // Templates can load more than once for a visible row. Clearing the
        // known handlers first keeps one pointer action from becoming two.
        row.RemoveHandler(InputElement.PointerPressedEvent, ServerPointerPressed);
        row.RemoveHandler(InputElement.PointerReleasedEvent, ServerPointerReleased);
        row.RemoveHandler(InputElement.PointerMovedEvent, ServerPointerMoved);
        row.PointerCaptureLost -= ServerPointerCaptureLost;
        // Tunnel routing with handledEventsToo lets the row see pointer events even when the
        // button or its children mark them handled.
        row.AddHandler(InputElement.PointerPressedEvent, ServerPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        row.AddHandler(InputElement.PointerReleasedEvent, ServerPointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        row.AddHandler(InputElement.PointerMovedEvent, ServerPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        // If the pointer leaves the row while holding it, the release may be
        // routed to another control. Listening to capture loss as well lets
        // the hold state always settle.
        row.PointerCaptureLost += ServerPointerCaptureLost;
    }
    private async void ServerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Button row || row.Tag is not ServerItemViewModel server || _viewModel is null) { return; }
        // A right press opens a per-row menu and marks the event handled instead of starting a
        // hold.
        if (e.GetCurrentPoint(row).Properties.IsRightButtonPressed)
        {
            var menu = new ContextMenu();
            void AddOption(string label, Action action)
            {
                var item = new MenuItem { Header = label };
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }
            AddOption(server.IsConnected ? "Disconnect from server" : "Connect to server", () => ToggleServer(server));
            AddOption("Check proxy response", () => _viewModel.PingServerCommand.Execute(server));
            AddOption("Update servers", () => _viewModel.RefreshAllCommand.Execute(null));
            AddOption("Copy server link", () => _viewModel.CopyShareLinkCommand.Execute(server));
            AddOption("Remove server", () => _viewModel.RequestDeleteCommand.Execute(server));
            row.ContextMenu = menu;
            menu.Open(row);
            e.Handled = true;
            return;
        }
        if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) { return; }
        // Cancels any hold still running from another row before starting this one.
        _serverHold?.Cancel();
        _serverHold = new System.Threading.CancellationTokenSource();
        var token = _serverHold.Token;
        _holdStart = e.GetPosition(this);
        _holdFired = false;
        try
        {
            // A hold completes after 650 ms unless release, capture loss or a 24-unit move cancels
            // the token.
            await System.Threading.Tasks.Task.Delay(650, token);
            if (!token.IsCancellationRequested)
            {
                _holdFired = true;
                ToggleServer(server);
            }
        }
        catch (OperationCanceledException) { }
    }
    private void ToggleServer(ServerItemViewModel server)
    {
        // Ignored while the view model is busy. A connected server is toggled off through
        // ToggleConnectionCommand; otherwise that server is connected.
        if (_viewModel is null || _viewModel.IsBusy) { return; }
        if (server.IsConnected) { _viewModel.ToggleConnectionCommand.Execute(null); }
        else { _viewModel.ConnectThisServerCommand.Execute(server); }
    }
    private void ServerPointerReleased(object? sender, PointerReleasedEventArgs e) { _serverHold?.Cancel(); }
    private void ServerPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e) { _serverHold?.Cancel(); }
    private void ServerPointerMoved(object? sender, PointerEventArgs e)
    {
        // Cancel the hold once the pointer has clearly moved. A generous
        // threshold (24 px) keeps a small hand-tremor while holding from
        // cancelling, while a real drag does.
        var position = e.GetPosition(this);
        if (Math.Abs(position.X - _holdStart.X) > 24 || Math.Abs(position.Y - _holdStart.Y) > 24) { _serverHold?.Cancel(); }
    }
    private void ServerSelectClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Consumes the click that follows a completed hold, so one gesture does not also select
        // the row.
        if (_holdFired) { _holdFired = false; return; }
        if (_viewModel is not null && sender is Button { Tag: ServerItemViewModel server })
        {
            _viewModel.SelectServerCommand.Execute(server);
        }
    }
    private void ServerPingClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (_viewModel is not null && sender is Button { Tag: ServerItemViewModel server })
        {
            _viewModel.PingServerCommand.Execute(server);
        }
    }
    private void GroupRefreshClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (_viewModel is not null && sender is Button { Tag: SubscriptionGroupViewModel group })
        {
            _viewModel.RefreshGroupCommand.Execute(group);
        }
    }
    private void GroupPingClick(object? sender, RoutedEventArgs eventArgs)
    {
        if (_viewModel is not null && sender is Button { Tag: SubscriptionGroupViewModel group })
        {
            _viewModel.PingGroupCommand.Execute(group);
        }
    }
    private void GroupMenuClick(object? sender, RoutedEventArgs eventArgs)
    {
        // Marked handled first so the click goes no further than this button, even when the method
        // returns early.
        eventArgs.Handled = true;
        if (sender is not Button { Tag: SubscriptionGroupViewModel group } button || _viewModel is null) { return; }
        // Edit, Update and Delete are disabled while the group refreshes; Update is shown only
        // with a Source, Edit and Delete only for subscriptions.
        var edit = new MenuItem { Header = "Edit", IsEnabled = !group.IsRefreshing };
        var update = new MenuItem { Header = "Update", IsEnabled = !group.IsRefreshing };
        var delete = new MenuItem { Header = "Delete", IsEnabled = !group.IsRefreshing };
        edit.Click += async (_, _) => await ShowGroupDialogAsync(group, deleting: false);
        update.Click += (_, _) => _viewModel.RefreshGroupCommand.Execute(group);
        delete.Click += async (_, _) => await ShowGroupDialogAsync(group, deleting: true);
        var menu = new ContextMenu();
        var expand = new MenuItem { Header = group.IsExpanded ? "Collapse group" : "Open group" };
        var ping = new MenuItem { Header = "Ping all in group", IsEnabled = !group.IsPinging };
        expand.Click += (_, _) => group.IsExpanded = !group.IsExpanded;
        ping.Click += (_, _) => _viewModel.PingGroupCommand.Execute(group);
        menu.Items.Add(expand);
        menu.Items.Add(ping);
        if (group.Source is not null) { menu.Items.Add(update); }
        if (group.IsSubscription) { menu.Items.Add(edit); menu.Items.Add(delete); }
        button.ContextMenu = menu;
        menu.Open(button);
    }
    /// <summary>
    /// Builds a modal dialog in code; it returns without showing anything when there is no view
    /// model or the group has no Source.
    /// </summary>
    private async System.Threading.Tasks.Task ShowGroupDialogAsync(SubscriptionGroupViewModel group, bool deleting)
    {
        if (_viewModel is null || group.Source is null) { return; }
        var dialog = new Window
        {
            Title = deleting ? "Delete subscription" : "Edit subscription",
            Width = 520,
            Height = deleting ? 250 : 350,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var panel = new StackPanel { Margin = new Thickness(24), Spacing = 12 };
        var name = new TextBox { Text = group.Name, Watermark = "Subscription name" };
        var url = new TextBox { Text = group.Source.Url, Watermark = "Subscription URL" };
        if (deleting)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"Delete {group.Name} and its {group.Servers.Count} servers? An active connection using this subscription will disconnect.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            panel.Children.Add(new TextBlock { Text = "Subscription name" });
            panel.Children.Add(name);
            panel.Children.Add(new TextBlock { Text = "Subscription URL" });
            panel.Children.Add(url);
        }
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        panel.Children.Add(error);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        var cancel = new Button { Content = "Cancel" };
        var confirm = new Button { Content = deleting ? "Delete subscription" : "Save" };
        cancel.Click += (_, _) => dialog.Close();
        confirm.Click += async (_, _) =>
        {
            // Disabled during the call so a second click cannot submit twice; the dialog closes
            // only on success.
            confirm.IsEnabled = false;
            try
            {
                if (deleting)
                {
                    await _viewModel.DeleteGroupAsync(group);
                }
                else
                {
                    await _viewModel.EditGroupAsync(group, name.Text ?? "", url.Text ?? "");
                }
                dialog.Close();
            }
            catch (ArgumentException exception)
            {
                // An ArgumentException message is shown as is; any other failure shows a generic
                // message. Either way the button is re-enabled for another try.
                error.Text = exception.Message;
                confirm.IsEnabled = true;
            }
            catch
            {
                error.Text = "Could not save the change. Please try again.";
                confirm.IsEnabled = true;
            }
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        await dialog.ShowDialog(this);
    }
    private async void PasteFromClipboardClick(object? sender, RoutedEventArgs eventArgs)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (_viewModel is not null && clipboard is not null)
        {
            // A clipboard with no text yields an empty import input rather than null.
            _viewModel.ImportInput = await clipboard.TryGetTextAsync() ?? "";
        }
    }
    private async void OnCopyRequested(object? sender, string value)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(value);
        }
    }
    private async void OnBrowseCoreRequested(object? sender, EventArgs eventArgs)
    {
        if (_viewModel is null) { return; }
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose sing-box.exe",
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("sing-box engine") { Patterns = ["sing-box.exe"] }]
        });
        // Only a single chosen file with a local file-system path is applied; anything else leaves
        // the core path unchanged.
        if (files.Count == 1)
        {
            var path = files[0].TryGetLocalPath();
            if (path is not null)
            {
                await _viewModel.SetCorePathAsync(path);
            }
        }
    }
}
