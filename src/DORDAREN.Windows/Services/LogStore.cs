using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace DORDAREN.Windows.Services;

public sealed record LogEntry(DateTimeOffset Timestamp, string Level, string Message);

/// <summary>The activity log; engine output arrives on other threads and is posted to the UI thread.</summary>
public sealed class LogStore
{
    public ObservableCollection<LogEntry> Entries { get; } = [];

    public void Add(string message, string level)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, message);
        Dispatcher.UIThread.Post(() => Entries.Add(entry));
    }
}
