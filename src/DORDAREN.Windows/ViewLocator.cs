using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DORDAREN.Windows.ViewModels;

namespace DORDAREN.Windows;

/// <summary>Finds the view for a view model by replacing "ViewModel" with "View" in its type name.</summary>
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null) return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null ? new TextBlock { Text = "Not Found: " + name } : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
