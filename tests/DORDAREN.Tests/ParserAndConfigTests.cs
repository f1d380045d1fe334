/*
 * Checks link parsing and both engine config builders without starting anything. Share links for
 * vless, vmess, trojan and shadowsocks are parsed into profiles, a base64 list into several
 * profiles, and bad links into messages. A minimal vless profile is then built into sing-box JSON
 * by CoreConfigBuilder and into Xray JSON by XrayConfigBuilder. The JSON is parsed back so its
 * inbounds, outbounds and refusals can be checked.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using DORDAREN.Windows.Models;
using DORDAREN.Windows.Services;

namespace DORDAREN.Tests;

public class ParserAndConfigTests
{
    private const string Uuid = "0b8d2f1e-6c2a-4f4e-9a6b-3d2c1b0a9f8e";

    [Fact]
    public void ParsesEachProtocol()
    {
        // The escaped path decodes to /ws?ed=2048, and the test expects the ed value split off
        // into MaxEarlyData, leaving /ws as the path.
        var vless = ConfigurationParser.Parse($"vless://{Uuid}@vless.example:443?security=reality&pbk=KEY&sid=ab&type=ws&path=%2Fws%3Fed%3D2048#Vless%20One");
        Assert.Equal((ProxyProtocol.Vless, "Vless One", "vless.example", 443, Uuid), (vless.ProtocolType, vless.Name, vless.Server, vless.Port, vless.Uuid));
        Assert.Equal((TransportType.WebSocket, "/ws", 2048, "KEY"), (vless.Transport, vless.Path, vless.MaxEarlyData, vless.PublicKey));

        // Double braces keep single braces literal in this raw string; the port is a JSON string
        // here and is expected to be read as the number 8443.
        var vmessJson = $$"""{"ps":"Vmess One","add":"vmess.example","port":"8443","id":"{{Uuid}}","aid":0,"net":"grpc","path":"svc","tls":"tls"}""";
        var vmess = ConfigurationParser.Parse("vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(vmessJson)));
        Assert.Equal((ProxyProtocol.Vmess, "Vmess One", 8443, TransportType.Grpc, "svc", "tls"), (vmess.ProtocolType, vmess.Name, vmess.Port, vmess.Transport, vmess.ServiceName, vmess.Security));

        var trojan = ConfigurationParser.Parse("trojan://secret@trojan.example:443#Trojan");
        // The link has no security parameter, yet trojan is expected to default to tls.
        Assert.Equal((ProxyProtocol.Trojan, "secret", "tls"), (trojan.ProtocolType, trojan.Password, trojan.Security));

        // Only method and password are base64. The password itself holds a colon, so the expected
        // split happens at the first colon and leaves pa:ss intact.
        var shadowsocks = ConfigurationParser.Parse("ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:pa:ss")) + "@ss.example:8388#SS");
        Assert.Equal((ProxyProtocol.Shadowsocks, "aes-256-gcm", "pa:ss", 8388), (shadowsocks.ProtocolType, shadowsocks.Encryption, shadowsocks.Password, shadowsocks.Port));
    }

    [Fact]
    public void ParsesABase64ListAndExplainsABadLink()
    {
        var list = Convert.ToBase64String(Encoding.UTF8.GetBytes($"vless://{Uuid}@a.example:443#A\ntrojan://pw@b.example:443#B\n"));
        Assert.Equal(["A", "B"], ConfigurationParser.ParseMany(list).Select(profile => profile.Name));

        // A vless link with nothing before the @ makes ParseMany throw with this message instead
        // of skipping the link.
        Assert.Equal("Authentication information is missing.", Assert.Throws<ConfigurationParseException>(() => ConfigurationParser.ParseMany("vless://@a.example:443")).Message);
        Assert.Equal("This proxy protocol is not supported.", Assert.Throws<ConfigurationParseException>(() => ConfigurationParser.Parse("http://a.example")).Message);
    }

    private static ProxyProfile Profile(TransportType transport = TransportType.Tcp) =>
        new() { ProtocolType = ProxyProtocol.Vless, Server = "vless.example", Port = 443, Uuid = Uuid, Transport = transport };

    [Fact]
    public void SingBoxConfigHasEachModesInboundsAndLanCredentials()
    {
        // The spaces around the username are expected to be trimmed, as the friend username
        // checked below shows.
        var settings = new AppSettings { AllowLanProxy = true, LanProxyUsername = " friend ", LanProxyPassword = "pw" };
        // With LAN allowed, sing-box gets two mixed inbounds: one on loopback at the system port,
        // and one on all interfaces at the LAN port with credentials.
        var config = JsonNode.Parse(new CoreConfigBuilder().Build(Profile(), settings, systemProxyPort: 3080, lanProxyPort: 3082))!;
        var proxy = config["inbounds"]!.AsArray();
        Assert.Equal(["mixed", "mixed"], proxy.Select(inbound => (string)inbound!["type"]!));
        Assert.Equal(("127.0.0.1", 3080), ((string)proxy[0]!["listen"]!, (int)proxy[0]!["listen_port"]!));
        Assert.Equal(("0.0.0.0", "friend", "pw"), ((string)proxy[1]!["listen"]!, (string)proxy[1]!["users"]![0]!["username"]!, (string)proxy[1]!["users"]![0]!["password"]!));
        // The server's hostname is looked up outside the proxy that it leads to.
        var resolver = (string)config["outbounds"]![0]!["domain_resolver"]!;
        // Single also requires that exactly one DNS server carries that tag.
        Assert.Null(config["dns"]!["servers"]!.AsArray().Single(server => (string)server!["tag"]! == resolver)!["detour"]);

        settings.ConnectionMode = ConnectionMode.FullDeviceTunnel;
        // Full-device tunnel mode replaces the proxy inbounds with a single tun inbound and takes
        // the server's addresses as an argument.
        var tunnel = JsonNode.Parse(new CoreConfigBuilder().Build(Profile(), settings, [IPAddress.Parse("192.0.2.10"), IPAddress.Parse("2001:db8::1")]))!;
        var tun = Assert.Single(tunnel["inbounds"]!.AsArray())!;
        Assert.Equal("tun", (string)tun["type"]!);
        // Each given address is excluded from the tunnel as a single-host prefix, /32 for IPv4 and
        // /128 for IPv6.
        Assert.Equal(["192.0.2.10/32", "2001:db8::1/128"], tun["route_exclude_address"]!.AsArray().Select(value => (string)value!));
        // The outbound's server becomes the first given address instead of the hostname.
        Assert.Equal("192.0.2.10", (string)tunnel["outbounds"]![0]!["server"]!);
        // Tunnel mode with no addresses is refused.
        Assert.Throws<InvalidOperationException>(() => new CoreConfigBuilder().Build(Profile(), settings, []));
    }

    [Fact]
    public void SingBoxRefusesXhttpWhichXrayCarries()
    {
        var settings = new AppSettings();
        // The sing-box builder refuses the xhttp transport, while the Xray builder writes it as
        // the stream network.
        Assert.Throws<NotSupportedException>(() => new CoreConfigBuilder().Build(Profile(TransportType.Xhttp), settings));
        var xray = JsonNode.Parse(new XrayConfigBuilder().Build(Profile(TransportType.Xhttp), settings, 3080, 3081, null))!;
        Assert.Equal("xhttp", (string)xray["outbounds"]![0]!["streamSettings"]!["network"]!);
    }

    [Fact]
    public void XrayConfigHasProxyInboundsAndLanCredentials()
    {
        var settings = new AppSettings { LanProxyPassword = "pw" };
        // With LAN off, the config has only the http and socks inbounds, even though a LAN port is
        // passed.
        var inbounds = JsonNode.Parse(new XrayConfigBuilder().Build(Profile(), settings, 3080, 3081, 3082))!["inbounds"]!.AsArray();
        Assert.Equal([("http", 3080), ("socks", 3081)], inbounds.Select(inbound => ((string)inbound!["protocol"]!, (int)inbound["port"]!)));

        settings.AllowLanProxy = true;
        var lan = JsonNode.Parse(new XrayConfigBuilder().Build(Profile(), settings, 3080, 3081, 3082))!["inbounds"]![2]!;
        // The settings leave the LAN username at its default, which the test expects to be
        // dordaren.
        Assert.Equal(("0.0.0.0", 3082, "dordaren", "pw"), ((string)lan["listen"]!, (int)lan["port"]!, (string)lan["settings"]!["accounts"]![0]!["user"]!, (string)lan["settings"]!["accounts"]![0]!["pass"]!));
        settings.LanProxyPassword = "";
        // With LAN allowed, an empty LAN password makes the Xray builder throw.
        Assert.Throws<InvalidOperationException>(() => new XrayConfigBuilder().Build(Profile(), settings, 3080, 3081, 3082));
    }
}
