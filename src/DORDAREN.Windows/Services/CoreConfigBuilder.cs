/*
 * Turns a proxy profile and app settings into an indented JSON configuration string for a proxy
 * core. Build checks the connection mode and picks one resolved server address. It then assembles
 * the proxy outbound with its credentials, TLS, transport and multiplex, plus a TUN inbound or
 * loopback/LAN mixed inbounds, DNS servers and routing rules. All helpers are static and
 * stateless; only the serializer options are shared. The resolved addresses decide three things:
 * the IP written into the outbound, the routes excluded from the tunnel, and whether DNS needs a
 * local resolver for a bare hostname.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

public sealed class CoreConfigBuilder
{
    /// <summary>
    /// Shared across calls; indented output keeps the written configuration readable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// The two port arguments override the ports stored in settings when given. Invalid input
    /// throws InvalidOperationException or NotSupportedException before any JSON is returned.
    /// </summary>
    public string Build(ProxyProfile profile, AppSettings settings,
        IReadOnlyCollection<IPAddress>? resolvedServerAddresses = null,
        int? systemProxyPort = null,
        int? lanProxyPort = null)
    {
        // Full-device mode needs at least one resolved address, because those addresses become the
        // tunnel's route exclusions for the server itself.
        if (settings.ConnectionMode == ConnectionMode.FullDeviceTunnel
            && (resolvedServerAddresses is null || resolvedServerAddresses.Count == 0))
        {
            throw new InvalidOperationException("The selected server could not be resolved. Full-device TUN cannot start without a route outside the tunnel for that server.");
        }
        if (profile.Transport == TransportType.Xhttp)
        {
            throw new NotSupportedException("XHTTP profiles require Windows system-proxy mode. Choose system proxy so DORDAREN can use its bundled Xray engine.");
        }

        // An IPv6-only server with IPv6 disabled yields null here. That is fatal in full-device
        // mode, while other modes fall back to the profile's hostname.
        var selectedAddress = SelectServerAddress(resolvedServerAddresses, settings.EnableIpv6);
        if (settings.ConnectionMode == ConnectionMode.FullDeviceTunnel && selectedAddress is null)
            throw new InvalidOperationException("The selected server has no usable IPv4 address. Enable IPv6 routing or choose a server with an IPv4 address before starting full-device TUN.");

        var outbound = BuildOutbound(profile, settings, selectedAddress?.ToString());
        // Every mode other than SystemProxy gets the TUN inbound, not only FullDeviceTunnel.
        var inbounds = settings.ConnectionMode != ConnectionMode.SystemProxy
            ? new JsonArray { BuildTunInbound(settings, resolvedServerAddresses) }
            : BuildSystemProxyInbounds(settings,
                systemProxyPort ?? settings.SystemProxyPort,
                lanProxyPort ?? settings.LanProxyPort);
        // Rules are checked in order: sniff first, then the DNS hijack (tunnel only), then private
        // addresses to direct. Anything unmatched falls to the route's final "proxy" outbound.
        var rules = new JsonArray { new JsonObject { ["action"] = "sniff" } };
        if (settings.ConnectionMode == ConnectionMode.FullDeviceTunnel)
            rules.Add(new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" });
        if (settings.ExcludePrivateNetworks)
            rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });

        var dns = BuildDns(settings);
        // A server left as a hostname is looked up by the system's resolver, because the preset's
        // DNS servers are reached through the very proxy that this lookup has to find.
        if (selectedAddress is null && !IPAddress.TryParse(profile.Server, out _) && settings.DnsPreset != DnsPreset.Local)
        {
            // Appended after the preset's servers, so the default resolver already taken from
            // servers[0] stays the preset's.
            dns["servers"]!.AsArray().Add(new JsonObject { ["type"] = "local", ["tag"] = "local" });
            outbound["domain_resolver"] = "local";
        }
        // A null final means BuildDns produced no tagged first server, so the build stops here.
        var defaultResolver = dns["final"]?.GetValue<string>() ?? throw new InvalidOperationException("A default DNS resolver is required.");
        // The outbound tags are referenced elsewhere: "proxy" by the route's final and the DNS
        // detours, and "direct" by the private-network rule.
        var document = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["level"] = settings.LogLevel.ToString().ToLowerInvariant(),
                ["timestamp"] = true
            },
            ["dns"] = dns,
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray
            {
                outbound,
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" },
                new JsonObject { ["type"] = "block", ["tag"] = "block" }
            },
            ["route"] = new JsonObject
            {
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = defaultResolver,
                ["rules"] = rules,
                ["final"] = "proxy"
            }
        };

        return document.ToJsonString(Options);
    }

    private static JsonArray BuildSystemProxyInbounds(AppSettings settings, int localPort, int lanPort)
    {
        var inbounds = new JsonArray { BuildSystemProxyInbound("dordaren-proxy", "127.0.0.1", localPort) };
        // Only the loopback listener exists unless LAN sharing is on. The LAN listener binds all
        // interfaces, so it always requires a password, and an empty username becomes "dordaren".
        if (!settings.AllowLanProxy) return inbounds;

        var lan = BuildSystemProxyInbound("dordaren-lan-proxy", "0.0.0.0", lanPort);
        lan["users"] = new JsonArray
        {
            new JsonObject
            {
                // A username of surrounding spaces only, such as "  ", is treated as empty and
                // becomes "dordaren". Other usernames are trimmed.
                ["username"] = string.IsNullOrWhiteSpace(settings.LanProxyUsername) ? "dordaren" : settings.LanProxyUsername.Trim(),
                ["password"] = Required(settings.LanProxyPassword, "LAN proxy password")
            }
        };
        inbounds.Add(lan);
        return inbounds;
    }

    /// <summary>
    /// Ports are forced into 1024–65535. For example, 80 becomes 1024 and 70000 becomes 65535.
    /// System proxy registration is left to the caller.
    /// </summary>
    private static JsonObject BuildSystemProxyInbound(string tag, string listen, int port) => new()
    {
        ["type"] = "mixed",
        ["tag"] = tag,
        ["listen"] = listen,
        ["listen_port"] = Math.Clamp(port, 1024, 65535),
        ["set_system_proxy"] = false
    };

    private static JsonObject BuildTunInbound(AppSettings settings, IReadOnlyCollection<IPAddress>? resolvedServerAddresses)
    {
        // The IPv4 tunnel address is always present; the IPv6 one is added only when IPv6 routing
        // is enabled.
        var addresses = new JsonArray { "172.19.0.1/30" };
        if (settings.EnableIpv6) addresses.Add("fdfe:dcba:9876::1/126");
        // MTU is clamped to 1280–9000, so 576 becomes 1280 while 1500 is kept.
        var inbound = new JsonObject
        {
            ["type"] = "tun",
            ["tag"] = "dordaren-tun",
            ["interface_name"] = "DORDAREN",
            ["address"] = addresses,
            ["mtu"] = Math.Clamp(settings.Mtu, 1280, 9000),
            ["auto_route"] = true,
            ["strict_route"] = settings.StrictRoute,
            ["stack"] = "mixed"
        };

        // Each distinct resolved address is excluded as a single host, /32 for IPv4 and /128
        // otherwise. IPv6 addresses are excluded even when IPv6 routing is off.
        if (resolvedServerAddresses?.Count is > 0)
        {
            inbound["route_exclude_address"] = new JsonArray(resolvedServerAddresses
                .Distinct()
                .Select(address => JsonValue.Create(address.AddressFamily == AddressFamily.InterNetwork ? $"{address}/32" : $"{address}/128"))
                .ToArray());
        }
        return inbound;
    }

    private static JsonObject BuildOutbound(ProxyProfile profile, AppSettings settings, string? serverOverride)
    {
        // Any protocol value other than the first three is written as "shadowsocks".
        var value = new JsonObject
        {
            ["type"] = profile.ProtocolType switch
            {
                ProxyProtocol.Vless => "vless",
                ProxyProtocol.Vmess => "vmess",
                ProxyProtocol.Trojan => "trojan",
                _ => "shadowsocks"
            },
            ["tag"] = "proxy",
            ["server"] = string.IsNullOrWhiteSpace(serverOverride) ? profile.Server : serverOverride,
            ["server_port"] = profile.Port
        };

        switch (profile.ProtocolType)
        {
            case ProxyProtocol.Vless:
                value["uuid"] = Required(profile.Uuid, "VLESS UUID");
                Add(value, "flow", profile.Flow);
                break;
            case ProxyProtocol.Vmess:
                value["uuid"] = Required(profile.Uuid, "VMess UUID");
                // A blank encryption falls back to "auto". A negative alter id is raised to 0.
                value["security"] = string.IsNullOrWhiteSpace(profile.Encryption) ? "auto" : profile.Encryption;
                value["alter_id"] = Math.Max(0, profile.AlterId);
                value["packet_encoding"] = "xudp";
                break;
            case ProxyProtocol.Trojan:
                value["password"] = Required(profile.Password, "Trojan password");
                break;
            case ProxyProtocol.Shadowsocks:
                // Security is used only when Encryption is null. A blank but non-null Encryption
                // wins the ?? and then fails Required.
                value["method"] = Required(profile.Encryption ?? profile.Security, "Shadowsocks method");
                value["password"] = Required(profile.Password, "Shadowsocks password");
                break;
        }

        var tls = BuildTls(profile);
        if (tls is not null) value["tls"] = tls;

        // A non-null override means the server was replaced by an IP. The transport then sends the
        // profile's original hostname as Host when no explicit host is set.
        var transport = BuildTransport(profile, serverOverride is not null);
        if (transport is not null) value["transport"] = transport;

        // The protocol defaults to "h2mux" for unknown values. Connections are clamped to 1–64 and
        // streams to 1–1024.
        if (settings.EnableMultiplex)
        {
            value["multiplex"] = new JsonObject
            {
                ["enabled"] = true,
                ["protocol"] = settings.MultiplexProtocol switch
                {
                    MultiplexProtocol.SMux => "smux",
                    MultiplexProtocol.YaMux => "yamux",
                    _ => "h2mux"
                },
                ["max_connections"] = Math.Clamp(settings.MultiplexMaxConnections, 1, 64),
                ["min_streams"] = Math.Clamp(settings.MultiplexMinStreams, 1, 1024),
                ["padding"] = settings.MultiplexPadding
            };
        }

        return value;
    }

    private static JsonObject? BuildTls(ProxyProfile profile)
    {
        // Lower-casing makes the match case-insensitive, so "TLS" and "Reality" both enable TLS.
        var security = profile.Security?.ToLowerInvariant();
        // TLS is on for Trojan, for a tls/reality/xtls security value, or whenever a public key is
        // present; otherwise no tls block is emitted.
        if (!(profile.ProtocolType == ProxyProtocol.Trojan ||
              security is "tls" or "reality" or "xtls" ||
              !string.IsNullOrWhiteSpace(profile.PublicKey))) return null;
        var tls = new JsonObject { ["enabled"] = true };
        // SNI falls back from ServerName to Host to Server. Add skips the key if all are blank.
        Add(tls, "server_name", profile.ServerName ?? profile.Host ?? profile.Server);
        if (profile.AllowInsecure) tls["insecure"] = true;
        if (profile.Alpn.Count > 0) tls["alpn"] = new JsonArray(profile.Alpn.Select(value => JsonValue.Create(value)).ToArray());
        if (!string.IsNullOrWhiteSpace(profile.Fingerprint))
            tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = profile.Fingerprint };
        // A public key alone switches on the reality block, with short_id added only when set.
        if (!string.IsNullOrWhiteSpace(profile.PublicKey))
        {
            var reality = new JsonObject { ["enabled"] = true, ["public_key"] = profile.PublicKey };
            Add(reality, "short_id", profile.ShortId);
            tls["reality"] = reality;
        }
        return tls;
    }

    /// <summary>
    /// gRPC takes ServiceName, else the path without leading slashes ("/grpc" becomes "grpc"), else
    /// an empty name. WebSocket carries the host as a header, while HTTPUpgrade uses a host field.
    /// </summary>
    private static JsonObject? BuildTransport(ProxyProfile profile, bool endpointWasPinned) => profile.Transport switch
    {
        TransportType.WebSocket => BuildWebSocketTransport(profile, endpointWasPinned),
        TransportType.Grpc => new JsonObject { ["type"] = "grpc", ["service_name"] = profile.ServiceName ?? profile.Path?.TrimStart('/') ?? "" },
        TransportType.HttpUpgrade => WithHost(new JsonObject { ["type"] = "httpupgrade", ["path"] = string.IsNullOrWhiteSpace(profile.Path) ? "/" : profile.Path }, profile.Host ?? (endpointWasPinned ? profile.Server : null)),
        _ => null
    };

    private static JsonObject BuildWebSocketTransport(ProxyProfile profile, bool endpointWasPinned)
    {
        var transport = WithHostHeaders(new JsonObject
        {
            ["type"] = "ws",
            ["path"] = string.IsNullOrWhiteSpace(profile.Path) ? "/" : profile.Path
        }, profile.Host ?? (endpointWasPinned ? profile.Server : null));
        // Early data is set only for positive values and capped at 8192. For example, 10000
        // becomes 8192, and a blank header name defaults to Sec-WebSocket-Protocol.
        if (profile.MaxEarlyData > 0)
        {
            transport["max_early_data"] = Math.Clamp(profile.MaxEarlyData, 1, 8192);
            transport["early_data_header_name"] = string.IsNullOrWhiteSpace(profile.EarlyDataHeaderName) ? "Sec-WebSocket-Protocol" : profile.EarlyDataHeaderName;
        }
        return transport;
    }

    private static JsonObject BuildDns(AppSettings settings)
    {
        var servers = new JsonArray();
        // The preset's DNS servers are reached through the proxy outbound, so lookups do not leak
        // onto the local network.
        void AddUdp(string tag, string server) => servers.Add(new JsonObject
        {
            ["type"] = "udp",
            ["tag"] = tag,
            ["server"] = server,
            ["detour"] = "proxy"
        });
        void AddHttps(string tag, string server, string serverName) => servers.Add(new JsonObject
        {
            ["type"] = "https",
            ["tag"] = tag,
            ["server"] = server,
            ["server_port"] = 443,
            ["path"] = "/dns-query",
            ["tls"] = new JsonObject { ["enabled"] = true, ["server_name"] = serverName },
            ["detour"] = "proxy"
        });

        // Each case adds at least one server, and the first one added becomes the default
        // resolver.
        switch (settings.DnsPreset)
        {
            case DnsPreset.CloudflareAndGoogle:
                AddHttps("cloudflare", "1.1.1.1", "cloudflare-dns.com");
                AddHttps("google", "8.8.8.8", "dns.google");
                break;
            case DnsPreset.Cloudflare: AddHttps("cloudflare", "1.1.1.1", "cloudflare-dns.com"); break;
            case DnsPreset.Google: AddHttps("google", "8.8.8.8", "dns.google"); break;
            case DnsPreset.Quad9: AddHttps("quad9", "9.9.9.9", "dns.quad9.net"); break;
            case DnsPreset.Local:
                servers.Add(new JsonObject { ["type"] = "local", ["tag"] = "local" });
                break;
            case DnsPreset.Custom:
                AddUdp("custom", string.IsNullOrWhiteSpace(settings.CustomDns) ? "1.1.1.1" : settings.CustomDns.Trim());
                break;
        }

        return new JsonObject
        {
            ["servers"] = servers,  // final below is derived from the selected first server
            ["final"] = servers[0]?["tag"]?.GetValue<string>()
        };
    }

    private static IPAddress? SelectServerAddress(IReadOnlyCollection<IPAddress>? addresses, bool enableIpv6)
    {
        if (addresses is null || addresses.Count == 0) return null;
        var address = addresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork);
        if (address != null) return address;
        return enableIpv6 ? addresses.FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetworkV6) : null;
    }

    /// <summary>
    /// A blank host leaves no headers object at all rather than an empty one.
    /// </summary>
    private static JsonObject WithHostHeaders(JsonObject value, string? host)
    {
        if (!string.IsNullOrWhiteSpace(host)) value["headers"] = new JsonObject { ["Host"] = host };
        return value;
    }

    private static JsonObject WithHost(JsonObject value, string? host)
    {
        Add(value, "host", host);
        return value;
    }

    /// <summary>
    /// Null or whitespace values leave the key absent, so optional fields never appear empty in the
    /// output.
    /// </summary>
    private static void Add(JsonObject target, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) target[name] = value;
    }

    /// <summary>
    /// The name argument only labels the error message. The value is returned untrimmed.
    /// </summary>
    private static string Required(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException($"{name} is missing.");
        return value;
    }
}
