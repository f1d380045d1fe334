/*
 * Provides the shared fixtures for the tests. It registers the headless Avalonia app and, before
 * any test, empties the public feed list and redirects saved data to a new temporary folder.
 * NoContentServer answers raw HTTP over TCP with 204 and counts the requests; FeedServer serves a
 * settable body and headers through HttpListener. WaitUntil polls a condition while running UI
 * jobs, so view-model changes posted to the dispatcher can land before the check.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using DORDAREN.Windows;
using DORDAREN.Windows.ViewModels;

[assembly: AvaloniaTestApplication(typeof(DORDAREN.Tests.TestSetup))]
// The tests share the engine folder, the feed list and the data folder variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORDAREN.Tests;

public static class TestSetup
{
    /// <summary>
    /// The headless platform runs windows and controls without a display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// Tests overwrite this file to choose which feeds a scan reads.
    /// </summary>
    public static string FeedListPath => Path.Combine(AppContext.BaseDirectory, "PublicFeeds.txt");

    /// <summary>No test reads the public feeds shipped with the program.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // Runs before any test, so even the first one never touches the real data folder.
        NewDataFolder();
        File.WriteAllText(FeedListPath, "");
    }

    /// <summary>Points LocalApplicationData (XDG_DATA_HOME) at a new temporary folder.</summary>
    public static string NewDataFolder()
    {
        var folder = Directory.CreateTempSubdirectory("dordaren-tests-").FullName;
        // Each call leaves the previous folder on disk; only the variable moves.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    public static MainViewModel NewViewModel()
    {
        NewDataFolder();
        return new MainViewModel();
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        // Polls at most 500 times, 20 ms apart, about ten seconds plus job time, before the final
        // assert fails.
        for (var attempt = 0; attempt < 500 && !condition(); attempt++)
        {
            // Runs queued UI work first so changes posted to the UI thread are visible to the
            // condition.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port, which is read back and released for the caller
        // to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A random UUID keeps each link distinct, and the name is escaped into the fragment, so spaces
    /// become %20.
    /// </summary>
    public static string VlessLink(int port, string name) => $"vless://{Guid.NewGuid()}@127.0.0.1:{port}?security=none#{Uri.EscapeDataString(name)}";
}

/// <summary>A loopback server that answers every request with 204, whatever its host.</summary>
public sealed class NoContentServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public NoContentServer()
    {
        _listener.Start();
        // Serves in the background without being awaited, until the listener stops.
        _ = Task.Run(ServeAsync);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    /// <summary>
    /// A public field so that Interlocked can increment it from the serving loop.
    /// </summary>
    public int Requests;

    private async Task ServeAsync()
    {
        while (true)
        {
            // Connections are served one at a time, and each is closed after its reply or once it
            // ends without a request.
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[4096];
            int read;
            // A connection that only checks the port closes without a request.
            while (!request.ToString().Contains("\r\n\r\n") && (read = await stream.ReadAsync(buffer)) > 0)
                request.Append(Encoding.ASCII.GetString(buffer, 0, read));
            // A connection that ended before a full header block gets no reply and is not counted.
            if (!request.ToString().Contains("\r\n\r\n")) continue;
            Interlocked.Increment(ref Requests);
            // Zero length and Connection: close let the client finish without waiting for more
            // data.
            await stream.WriteAsync("HTTP/1.1 204 No Content\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>An HttpListener on loopback that serves Body with Headers.</summary>
public sealed class FeedServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FeedServer()
    {
        Url = $"http://127.0.0.1:{TestSetup.FreePort()}/sub";
        // Dropping sub leaves a prefix that ends in a slash, as HttpListener requires, so any path
        // under the root is served.
        _listener.Prefixes.Add(Url.Replace("sub", ""));
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public string Body { get; set; } = "";
    public Dictionary<string, string> Headers { get; } = [];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Headers and body are read for each request, so a test can change them between
            // imports.
            foreach (var (name, value) in Headers) context.Response.Headers[name] = value;
            var body = Encoding.UTF8.GetBytes(Body);
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
