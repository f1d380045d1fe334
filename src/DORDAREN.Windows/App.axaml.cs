/*
 * Builds the desktop main window with its view model and, on Windows only, adds a tray icon with
 * open and exit items plus a named exit event that other processes can signal. Signaling that
 * event posts the window's exit routine to the UI thread. When the desktop lifetime exits, the
 * wait registration, event and tray icon are released.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using DORDAREN.Windows.ViewModels;
using DORDAREN.Windows.Views;

namespace DORDAREN.Windows;

public class App : Application
{
    private TrayIcon? _trayIcon;
    private EventWaitHandle? _exitSignal;
    private RegisteredWaitHandle? _exitWait;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow
            {
                DataContext = new MainViewModel()
            };
            desktop.MainWindow = window;

            if (OperatingSystem.IsWindows())
            {
                // Auto-reset means each signal wakes one callback and the event then resets
                // itself; the name lets another process in the same session open and set it.
                _exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PelriRex.DORDAREN.ExitRequested");
                // With executeOnlyOnce false the wait stays registered for repeated signals; the
                // callback runs on a thread-pool thread, so it posts to the UI thread and gets the
                // window through the state argument.
                _exitWait = ThreadPool.RegisterWaitForSingleObject(
                    _exitSignal,
                    static (state, _) => Dispatcher.UIThread.Post(((MainWindow)state!).ExitApplication),
                    window,
                    Timeout.Infinite,
                    executeOnlyOnce: false);

                using var iconStream = AssetLoader.Open(new Uri("avares://DORDAREN/Assets/DORDARENIcon.ico"));
                var trayMenu = new NativeMenu();
                var openItem = new NativeMenuItem("Open DORDAREN");
                openItem.Click += (_, _) => window.RestoreFromTray();
                var exitItem = new NativeMenuItem("Exit DORDAREN");
                exitItem.Click += (_, _) => window.ExitApplication();
                trayMenu.Items.Add(openItem);
                trayMenu.Items.Add(new NativeMenuItemSeparator());
                trayMenu.Items.Add(exitItem);

                _trayIcon = new TrayIcon
                {
                    Icon = new WindowIcon(iconStream),
                    ToolTipText = "DORDAREN",
                    Menu = trayMenu,
                    IsVisible = true
                };
                _trayIcon.Clicked += (_, _) => window.RestoreFromTray();
                window.HasTrayIcon = true;
                desktop.Exit += (_, _) =>
                {
                    // Unregistering first stops further callbacks before the event handle is
                    // disposed.
                    _exitWait?.Unregister(null);
                    _exitSignal?.Dispose();
                    _trayIcon.Dispose();
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
