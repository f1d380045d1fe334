using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System.Security.Principal;
using System.Text.Json;
using DORDAREN.Windows.Localization;
using DORDAREN.Windows.Services;
using DORDAREN.Windows.ViewModels;

namespace DORDAREN.Windows.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the controls declared in MainWindow.axaml; its Click handlers must exist on this
        // class.
        InitializeComponent();
    }
}
