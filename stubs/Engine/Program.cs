// Stand-in for the Xray and sing-box engines: it takes "run -c <config file>", reads either
// engine's JSON, listens on each TCP inbound the config names and relays each connection's bytes
// to the proxy outbound's server and port. A tun inbound is only logged. It runs until it is ended.
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

var configIndex = Array.IndexOf(args, "-c") + 1;
if (args.FirstOrDefault() != "run" || configIndex == 0 || configIndex >= args.Length)
{
    Console.Error.WriteLine("usage: run -c <config file>");
    return 2;
}
var config = JsonNode.Parse(File.ReadAllText(args[configIndex]))!;
var proxy = config["outbounds"]!.AsArray().First(outbound => (string?)outbound!["tag"] == "proxy")!;
// sing-box names the server on the outbound; Xray in its settings' vnext or servers list.
var xrayServer = proxy["settings"]?["vnext"]?[0] ?? proxy["settings"]?["servers"]?[0];
var target = proxy["server"] is not null
    ? ((string)proxy["server"]!, (int)proxy["server_port"]!)
    : ((string)xrayServer!["address"]!, (int)xrayServer["port"]!);
Log($"engine stand-in started; proxy outbound {target.Item1}:{target.Item2}");

var listeners = new List<Task>();
foreach (var inbound in config["inbounds"]!.AsArray())
{
    var tag = (string?)inbound!["tag"];
    if ((string?)inbound["type"] == "tun")
    {
        Log($"inbound {tag}: tun interface {(string?)inbound["interface_name"]} (not created by the stand-in)");
        continue;
    }
    var listen = IPAddress.Parse((string?)inbound["listen"] ?? "127.0.0.1");
    var port = (int)(inbound["port"] ?? inbound["listen_port"])!;
    var listener = new TcpListener(listen, port);
    listener.Start();
    Log($"inbound {tag}: listening on {listen}:{port}");
    listeners.Add(AcceptAsync(listener, tag));
}
await Task.WhenAll(listeners.Append(Task.Delay(Timeout.Infinite)));
return 0;

async Task AcceptAsync(TcpListener listener, string? tag)
{
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        Log($"inbound {tag}: connection from {client.Client.RemoteEndPoint} to {target.Item1}:{target.Item2}");
        _ = RelayAsync(client);
    }
}

async Task RelayAsync(TcpClient client)
{
    using (client)
    using (var server = new TcpClient())
    {
        try
        {
            await server.ConnectAsync(target.Item1, target.Item2);
            var clientStream = client.GetStream();
            var serverStream = server.GetStream();
            await Task.WhenAny(clientStream.CopyToAsync(serverStream), serverStream.CopyToAsync(clientStream));
        }
        catch (Exception exception) when (exception is SocketException or IOException)
        {
            Log($"connection to {target.Item1}:{target.Item2} failed: {exception.Message}");
        }
    }
}

static void Log(string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} [stand-in] {message}");
