/*
 * Turns one proxy profile and the app settings into an Xray-style JSON configuration string. Build
 * assembles the loopback HTTP and SOCKS inbounds, an optional authenticated LAN inbound, the
 * routing rules and three outbounds. The "proxy" outbound is composed from BuildProtocolSettings
 * for credentials and BuildStreamSettings for transport and TLS or REALITY. A missing required
 * value, an unknown XHTTP mode or bad XHTTP extra JSON throws InvalidOperationException, so a call
 * either returns a full config or throws. Apart from the shared serializer options, the class
 * holds no state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

public sealed class XrayConfigBuilder
{
    /// <summary>
    /// Shared by every Build call; only indentation of the output differs from the defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public string Build(ProxyProfile profile, AppSettings settings, int httpPort, int socksPort, int? lanPort)
    {
        // Both local inbounds listen on loopback only, with HTTP first and SOCKS second in the
        // array.
        var inbounds = new JsonArray
        {
            BuildInbound("dordaren-http", "127.0.0.1", httpPort, "http"),
            BuildInbound("dordaren-socks", "127.0.0.1", socksPort, "socks")
        };
        // The LAN listener is added only when the setting is on and a port was passed; either one
        // missing means no LAN inbound.
        if (settings.AllowLanProxy && lanPort is not null)
        {
            inbounds.Add(BuildLanInbound(settings, lanPort.Value));
        }

        var rules = new JsonArray();
        // Destinations matching geoip:private go to the "direct" (freedom) outbound. When this is
        // off, the rules array stays empty and no rule sends traffic to "direct".
        if (settings.ExcludePrivateNetworks)
        {
            rules.Add(new JsonObject
            {
                ["type"] = "field",
                ["ip"] = new JsonArray("geoip:private"),
                ["outboundTag"] = "direct"
            });
        }

        // The log level is the enum member name in lower case. The proxy outbound comes first in
        // the outbounds array, ahead of "direct" and "block".
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = settings.LogLevel.ToString().ToLowerInvariant() },
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray(BuildOutbound(profile, settings),
                new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" },
                new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" }),
            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = "AsIs",
                ["rules"] = rules
            }
        };
        return root.ToJsonString(Options);
    }

    private static JsonObject BuildInbound(string tag, string listen, int port, string protocol)
    {
        return new JsonObject
        {
            ["tag"] = tag,
            ["listen"] = listen,
            ["port"] = Math.Clamp(port, 1024, 65535),
            ["protocol"] = protocol,
            ["settings"] = protocol == "socks"
                ? new JsonObject { ["auth"] = "noauth", ["udp"] = true, ["ip"] = "127.0.0.1" }
                : new JsonObject { ["allowTransparent"] = false },
            ["sniffing"] = new JsonObject
            {
                ["enabled"] = true,
                ["destOverride"] = new JsonArray("http", "tls", "quic"),
                ["routeOnly"] = true
            }
        };
    }

    /// <summary>
    /// Listens on every interface, with the same port clamp as BuildInbound. The password goes
    /// through Required, so a blank LAN password makes Build throw instead of producing an open
    /// listener.
    /// </summary>
    private static JsonObject BuildLanInbound(AppSettings settings, int port)
    {
        return new JsonObject
        {
            ["tag"] = "dordaren-lan-http",
            ["listen"] = "0.0.0.0",
            ["port"] = Math.Clamp(port, 1024, 65535),
            ["protocol"] = "http",
            ["settings"] = new JsonObject
            {
                ["accounts"] = new JsonArray
                {
                    new JsonObject
                    {
                        // A blank username falls back to "dordaren". Other usernames are trimmed, but
                        // the password is written as given.
                        ["user"] = string.IsNullOrWhiteSpace(settings.LanProxyUsername) ? "dordaren" : settings.LanProxyUsername.Trim(),
                        ["pass"] = Required(settings.LanProxyPassword, "LAN proxy password")
                    }
                }
            }
        };
    }

    /// <summary>
    /// Any ProtocolType other than Vless, Vmess or Trojan maps to "shadowsocks", which matches the
    /// default branch of BuildProtocolSettings.
    /// </summary>
    private static JsonObject BuildOutbound(ProxyProfile profile, AppSettings settings)
    {
        var protocol = profile.ProtocolType switch
        {
            ProxyProtocol.Vless => "vless",
            ProxyProtocol.Vmess => "vmess",
            ProxyProtocol.Trojan => "trojan",
            _ => "shadowsocks"
        };
        var outbound = new JsonObject
        {
            ["tag"] = "proxy",
            ["protocol"] = protocol,
            ["settings"] = BuildProtocolSettings(profile),
            ["streamSettings"] = BuildStreamSettings(profile, settings)
        };
        // Mux is left out for VLESS when Flow starts with "xtls-rprx-vision", ignoring case, even
        // if multiplexing is enabled. Concurrency is clamped to 1–1024, so a setting of 0 becomes
        // 1.
        if (settings.EnableMultiplex &&
            !(profile.ProtocolType == ProxyProtocol.Vless && (profile.Flow?.StartsWith("xtls-rprx-vision", StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            outbound["mux"] = new JsonObject { ["enabled"] = true, ["concurrency"] = Math.Clamp(settings.MultiplexMinStreams, 1, 1024) };
        }
        return outbound;
    }

    /// <summary>
    /// Server and Port are copied as given. Only the credential fields in each branch are checked,
    /// through Required.
    /// </summary>
    private static JsonObject BuildProtocolSettings(ProxyProfile profile) => profile.ProtocolType switch
    {
        ProxyProtocol.Vless => new JsonObject
        {
            ["vnext"] = new JsonArray
            {
                new JsonObject
                {
                    ["address"] = profile.Server,
                    ["port"] = profile.Port,
                    ["users"] = new JsonArray
                    {
                        new JsonObject
                        {
                            // A blank Encryption becomes "none", and a null Flow is written as an
                            // empty string.
                            ["id"] = Required(profile.Uuid, "VLESS UUID"),
                            ["encryption"] = string.IsNullOrWhiteSpace(profile.Encryption) ? "none" : profile.Encryption,
                            ["flow"] = profile.Flow ?? ""
                        }
                    }
                }
            }
        },
        ProxyProtocol.Vmess => new JsonObject
        {
            ["vnext"] = new JsonArray
            {
                new JsonObject
                {
                    ["address"] = profile.Server,
                    ["port"] = profile.Port,
                    ["users"] = new JsonArray
                    {
                        new JsonObject
                        {
                            // A negative AlterId is written as 0, and a blank Encryption becomes
                            // "auto" for security.
                            ["id"] = Required(profile.Uuid, "VMess UUID"),
                            ["alterId"] = Math.Max(0, profile.AlterId),
                            ["security"] = string.IsNullOrWhiteSpace(profile.Encryption) ? "auto" : profile.Encryption
                        }
                    }
                }
            }
        },
        ProxyProtocol.Trojan => new JsonObject
        {
            ["servers"] = new JsonArray
            {
                new JsonObject
                {
                    ["address"] = profile.Server,
                    ["port"] = profile.Port,
                    ["password"] = Required(profile.Password, "Trojan password")
                }
            }
        },
        _ => new JsonObject
        {
            ["servers"] = new JsonArray
            {
                new JsonObject
                {
                    // The method comes from Encryption and falls back to Security only when
                    // Encryption is null. An empty or whitespace Encryption is passed on as is, so
                    // Required throws.
                    ["address"] = profile.Server,
                    ["port"] = profile.Port,
                    ["method"] = Required(profile.Encryption ?? profile.Security, "Shadowsocks method"),
                    ["password"] = Required(profile.Password, "Shadowsocks password")
                }
            }
        }
    };

    private static JsonObject BuildStreamSettings(ProxyProfile profile, AppSettings settings)
    {
        // Any transport not listed, including an unset one, becomes plain "tcp".
        var network = profile.Transport switch
        {
            TransportType.WebSocket => "ws",
            TransportType.Grpc => "grpc",
            TransportType.HttpUpgrade => "httpupgrade",
            TransportType.Xhttp => "xhttp",
            _ => "tcp"
        };
        // Matching ignores case, and "xtls" is written as "tls". A null or unknown Security gives
        // "tls" for Trojan and "none" for the other protocols.
        var security = profile.Security?.ToLowerInvariant() switch
        {
            "tls" or "xtls" => "tls",
            "reality" => "reality",
            _ when profile.ProtocolType == ProxyProtocol.Trojan => "tls",
            _ => "none"
        };
        // With IPv6 off, outgoing connections resolve to IPv4 only.
        var result = new JsonObject
        {
            ["network"] = network,
            ["security"] = security,
            ["sockopt"] = new JsonObject
            {
                ["domainStrategy"] = settings.EnableIpv6 ? "UseIP" : "UseIPv4"
            }
        };

        if (network == "ws")
        {
            var ws = new JsonObject { ["path"] = string.IsNullOrWhiteSpace(profile.Path) ? "/" : profile.Path };
            if (!string.IsNullOrWhiteSpace(profile.Host)) ws["host"] = profile.Host;
            // Early data is written only for positive values and is capped at 8192, so 10000
            // becomes 8192. A blank header name defaults to Sec-WebSocket-Protocol.
            if (profile.MaxEarlyData > 0)
            {
                ws["maxEarlyData"] = Math.Clamp(profile.MaxEarlyData, 1, 8192);
                ws["earlyDataHeaderName"] = string.IsNullOrWhiteSpace(profile.EarlyDataHeaderName)
                    ? "Sec-WebSocket-Protocol"
                    : profile.EarlyDataHeaderName;
            }
            result["wsSettings"] = ws;
        }
        else if (network == "grpc")
        {
            // A non-null ServiceName wins even when empty. Otherwise Path is used with its leading
            // slashes removed, so "/grpc" becomes "grpc", and when both are null the value is "".
            result["grpcSettings"] = new JsonObject
            {
                ["serviceName"] = profile.ServiceName ?? profile.Path?.TrimStart('/') ?? ""
            };
        }
        else if (network == "httpupgrade")
        {
            // Host falls back to Server only when Host is null, not when it is blank.
            result["httpupgradeSettings"] = new JsonObject
            {
                ["path"] = string.IsNullOrWhiteSpace(profile.Path) ? "/" : profile.Path,
                ["host"] = profile.Host ?? profile.Server
            };
        }
        else if (network == "xhttp")
        {
            var xhttp = new JsonObject
            {
                ["path"] = string.IsNullOrWhiteSpace(profile.Path) ? "/" : profile.Path,
                ["mode"] = NormalizeXhttpMode(profile.XhttpMode)
            };
            if (!string.IsNullOrWhiteSpace(profile.Host)) xhttp["host"] = profile.Host;
            // A parsed extra object is attached unchanged under "extra". Blank input adds nothing,
            // and invalid input throws from ParseXhttpExtra.
            var extra = ParseXhttpExtra(profile.XhttpExtra);
            if (extra is not null) xhttp["extra"] = extra;
            result["xhttpSettings"] = xhttp;
        }

        if (security == "tls")
        {
            // The server name falls back from ServerName to Host to Server, and only null values
            // are skipped.
            var tls = new JsonObject
            {
                ["serverName"] = profile.ServerName ?? profile.Host ?? profile.Server,
                ["allowInsecure"] = profile.AllowInsecure
            };
            if (!string.IsNullOrWhiteSpace(profile.Fingerprint)) tls["fingerprint"] = profile.Fingerprint;
            // ALPN entries are copied in list order. An empty list leaves the key out.
            if (profile.Alpn.Count > 0) tls["alpn"] = new JsonArray(profile.Alpn.Select(value => JsonValue.Create(value)).ToArray());
            result["tlsSettings"] = tls;
        }
        else if (security == "reality")
        {
            // The REALITY public key is written under "password" and must not be blank. A blank
            // Fingerprint defaults to "chrome", and a null ShortId becomes "".
            var reality = new JsonObject
            {
                ["serverName"] = profile.ServerName ?? profile.Server,
                ["fingerprint"] = string.IsNullOrWhiteSpace(profile.Fingerprint) ? "chrome" : profile.Fingerprint,
                ["password"] = Required(profile.PublicKey, "REALITY public key"),
                ["shortId"] = profile.ShortId ?? ""
            };
            if (!string.IsNullOrWhiteSpace(profile.SpiderX)) reality["spiderX"] = profile.SpiderX;
            result["realitySettings"] = reality;
        }
        return result;
    }

    /// <summary>
    /// Input is trimmed and lower-cased, so " Packet-Up " becomes "packet-up", and blank input
    /// becomes "auto". Any other result throws, and the message includes the normalized mode.
    /// </summary>
    private static string NormalizeXhttpMode(string value)
    {
        var mode = string.IsNullOrWhiteSpace(value) ? "auto" : value.Trim().ToLowerInvariant();
        if (mode is not ("auto" or "packet-up" or "stream-up" or "stream-one"))
        {
            throw new InvalidOperationException("Unsupported XHTTP mode: " + mode + ".");
        }

        return mode;
    }

    /// <summary>
    /// Returns null for blank input. JSON that parses but is not an object, such as "[1]" or
    /// "null", throws the "must be a JSON object" error. Syntax errors are rethrown with the
    /// JsonException as the inner exception.
    /// </summary>
    private static JsonObject? ParseXhttpExtra(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        try
        {
            return JsonNode.Parse(value) as JsonObject
                   ?? throw new InvalidOperationException("XHTTP extra settings must be a JSON object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("XHTTP extra settings contain invalid JSON.", exception);
        }
    }

    /// <summary>
    /// Returns the value untrimmed. Null, empty or whitespace-only input throws with the name in
    /// the message, for example "VLESS UUID is missing."
    /// </summary>
    private static string Required(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(name + " is missing.");
        return value;
    }
}
