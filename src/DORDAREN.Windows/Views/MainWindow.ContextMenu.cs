/*
 * Builds a right-click menu whose three translated entries run view-model commands with a null
 * parameter, and attaches it to the window's root content.
 */
using System;
using Avalonia.Controls;
using DORDAREN.Windows.Localization;
using DORDAREN.Windows.ViewModels;

namespace DORDAREN.Windows.Views;

public partial class MainWindow : Window
{
    private void BuildMainMenuContextMenu()
    {
        var menu = new ContextMenu();

        // Headers are translated once, when the menu is built.
        void AddItem(string title, Action action)
        {
            var item = new MenuItem { Header = InterfaceLanguage.Current.Translate(title) };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        AddItem("Import", () => _viewModel.OpenImportCommand.Execute(null));
        AddItem("Ping", () => _viewModel.PingAllCommand.Execute(null));
        AddItem("Refresh All", () => _viewModel.RefreshAllCommand.Execute(null));

        // If the content is not a Control, the menu is never attached.
        if (Content is Control root)
            root.ContextMenu = menu;
    }
}
