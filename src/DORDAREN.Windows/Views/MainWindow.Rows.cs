/*
 * Builds the visual rows for two lists in code: a server row and a log row. Each method creates a
 * fresh control tree and wires it to its data with bindings, so values come from whatever data
 * context the row gets. Server rows pass clicks to ServerSelectClick and ServerPingClick, and a
 * load hook goes to ServerRowLoaded.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using DORDAREN.Windows.Services;
using DORDAREN.Windows.ViewModels;

namespace DORDAREN.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Two columns: the select button fills the remaining width, and the ping button gets a fixed
    /// 72 px.
    /// </summary>
    private Control BuildServerRow(object? item, INameScope scope)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,72"),
            Margin = new Thickness(0, 1, 0, 1)
        };

        var selectButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(selectButton, 0);
        selectButton.Classes.Add("server");
        // The "selected" style class is added or removed to follow the bound IsSelected value, so
        // the highlight tracks selection without code in the click handler.
        selectButton.BindClass("selected", new Binding("IsSelected"), null);
        selectButton.Click += ServerSelectClick;
        // An empty Binding puts the row's data context itself into Tag, so the click handler can
        // get the server item back from the sender.
        selectButton.Bind(Control.TagProperty, new Binding());
        selectButton.Loaded += ServerRowLoaded;

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("18,*")
        };

        // The dot's fill is a fixed colour set once here and not bound to any property.
        var statusDot = new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF5E7B74)),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        content.Children.Add(statusDot);

        var texts = new StackPanel
        {
            Spacing = 2
        };
        Grid.SetColumn(texts, 1);

        var nameText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        texts.Children.Add(nameText);

        var detailText = new TextBlock
        {
            FontSize = 12
        };
        // The address sits below the name in the smaller "muted" style.
        detailText.Bind(TextBlock.TextProperty, new Binding("Address"));
        detailText.Classes.Add("muted");
        texts.Children.Add(detailText);

        content.Children.Add(texts);
        selectButton.Content = content;
        row.Children.Add(selectButton);

        var pingButton = new Button
        {
            Padding = new Thickness(6, 5, 6, 5),
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(pingButton, 1);
        // Label, text colour and tooltip all come from the item (PingText, PingBrush, ScanStatus),
        // so a scan result updates the button without rebuilding the row.
        pingButton.Bind(ContentControl.ContentProperty, new Binding("PingText"));
        pingButton.Bind(TemplatedControl.ForegroundProperty, new Binding("PingBrush"));
        pingButton.Bind(ToolTip.TipProperty, new Binding("ScanStatus"));
        pingButton.Classes.Add("ghost");
        pingButton.Click += ServerPingClick;
        // This is the same Tag-to-item binding as on the select button, here for ServerPingClick.
        pingButton.Bind(Control.TagProperty, new Binding());
        row.Children.Add(pingButton);

        return row;
    }

    /// <summary>
    /// Fixed widths of 92 px for time and 64 px for level keep the columns lined up across rows,
    /// and the message takes the rest.
    /// </summary>
    private Control BuildLogRow(object? item, INameScope scope)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("92,64,*"),
            Margin = new Thickness(8, 7, 8, 7)
        };

        var timeText = new TextBlock
        {
            FontFamily = new FontFamily("Cascadia Mono, Consolas")
        };
        // The format keeps only the 24-hour clock time, so a timestamp at 2:05:09 PM shows as
        // 14:05:09 with no date.
        timeText.Bind(TextBlock.TextProperty, new Binding("Timestamp") { StringFormat = "{0:HH:mm:ss}" });
        timeText.Classes.Add("muted");
        row.Children.Add(timeText);

        var levelText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF48CAED)),
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(levelText, 1);
        levelText.Bind(TextBlock.TextProperty, new Binding("Level"));
        row.Children.Add(levelText);

        var messageText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        // The message wraps inside the star column, so a long entry makes the row taller instead
        // of widening the grid.
        Grid.SetColumn(messageText, 2);
        messageText.Bind(TextBlock.TextProperty, new Binding("Message"));
        row.Children.Add(messageText);

        return row;
    }
}
