/*
 * Drives the real main window headlessly. It clicks buttons found by their labels, pastes a share
 * link from the clipboard and imports it. It then checks that the server's name appears in the
 * group list and that the added source is selected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;
using DORDAREN.Windows.ViewModels;
using DORDAREN.Windows.Views;

namespace DORDAREN.Tests;

public class MainWindowTests
{
    private static void Click(Window window, Control control)
    {
        // Headless input goes to the window, so the control's center is translated into window
        // coordinates before the press and release.
        var center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
    }

    private static Button ButtonLabelled(Window window, string label) =>
        window.GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible && Equals(button.Content, label));

    [AvaloniaFact]
    public async Task APastedShareLinkBecomesARowUnderAdded()
    {
        TestSetup.NewDataFolder();
        var viewModel = new MainViewModel();
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        // Waits for the startup membership check to finish so its message cannot change in the
        // middle of the test.
        await TestSetup.WaitUntil(() => viewModel.MembershipMessage != "Checking DORDAREN membership…");

        Click(window, ButtonLabelled(window, "＋ Add server"));
        await TestSetup.WaitUntil(() => viewModel.IsImportOpen);
        await window.Clipboard!.SetTextAsync(TestSetup.VlessLink(443, "Pasted row"));
        Click(window, ButtonLabelled(window, "Paste clipboard"));
        // The link escapes the space in the name, so the pasted input ends with %20.
        await TestSetup.WaitUntil(() => viewModel.ImportInput.EndsWith("#Pasted%20row"));
        Click(window, ButtonLabelled(window, "Import to DORDAREN"));
        await TestSetup.WaitUntil(() => !viewModel.IsImportOpen);

        var groupList = window.GetVisualDescendants().OfType<ItemsControl>().Single(control => control.Name == "ServerGroupScroll");
        await TestSetup.WaitUntil(() => groupList.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Pasted row"));
        Assert.True(viewModel.IsAddedSource);
        window.Close();
    }
}
