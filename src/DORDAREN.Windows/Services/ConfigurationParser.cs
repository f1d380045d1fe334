/*
 * Turns pasted proxy share links into ProxyProfile objects. ParseMany accepts raw text or a
 * base64-encoded subscription body, finds every vless, vmess, trojan or ss link in either form
 * with a regex, and passes each one to Parse, which picks a parser by scheme prefix. VLESS and
 * Trojan are read through Uri plus query-string helpers, VMess decodes a base64 JSON object, and
 * Shadowsocks handles plain, partly encoded and fully encoded forms. Validation failures are
 * raised as ConfigurationParseException, and ParseMany throws only when not a single link could be
 * parsed.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

/// <summary>
/// Carries a readable message saying why the input was rejected.
/// </summary>
public sealed class ConfigurationParseException : Exception
{
    public ConfigurationParseException(string message) : base(message) { }
}

public static partial class ConfigurationParser
{
    /// <summary>
    /// Caps the number of distinct links ParseMany keeps; any beyond 1000 are dropped without an
    /// error.
    /// </summary>
    private const int MaximumProfiles = 1000;

    /// <summary>
    /// Trims the input and chooses a parser by case-insensitive scheme prefix; any other text,
    /// including an empty string, throws.
    /// </summary>
    public static ProxyProfile Parse(string text)
    {
        var value = text.Trim();
        if (value.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
        {
            return ParseStandardUri(value, ProxyProtocol.Vless);
        }

        if (value.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase))
        {
            return ParseStandardUri(value, ProxyProtocol.Trojan);
        }

        if (value.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase))
        {
            return ParseVmess(value);
        }

        if (value.StartsWith("ss://", StringComparison.OrdinalIgnoreCase))
        {
            return ParseShadowsocks(value);
        }

        throw new ConfigurationParseException("This proxy protocol is not supported.");
    }

    /// <summary>
    /// Handles text that may hold many links or a single base64 blob and returns every profile that
    /// parsed, so partial success is possible.
    /// </summary>
    public static IReadOnlyList<ProxyProfile> ParseMany(string text)
    {
        // The trim runs before the byte-order mark is stripped, so text copied from a file that
        // begins with one still matches the scheme prefixes.
        var input = text.Trim().TrimStart('\uFEFF');
        if (input.Length == 0)
        {
            throw new ConfigurationParseException("No configuration was provided.");
        }

        // The raw text and its base64 decoding are both scanned for links; the decoded form is
        // added only when it is nonblank and differs from the input.
        var candidates = new List<string> { input };
        var decoded = DecodeBase64(input);
        if (!string.IsNullOrWhiteSpace(decoded) && decoded != input)
        {
            candidates.Add(decoded);
        }

        // Duplicates are removed by exact ordinal text before the cap, so repeated links count
        // once but links that differ only in case are kept as separate entries.
        var links = candidates.SelectMany(ExtractLinks)
            .Distinct(StringComparer.Ordinal)
            .Take(MaximumProfiles)
            .ToList();
        if (links.Count == 0 && IsShareLink(input))
        {
            links.Add(input);
        }

        var profiles = new List<ProxyProfile>();
        Exception? firstError = null;
        // Each link is parsed on its own; a failure is swallowed so one bad entry does not discard
        // the rest, but the first exception is kept.
        foreach (var link in links)
        {
            try { profiles.Add(Parse(link)); }
            catch (Exception exception) { firstError ??= exception; }
        }
        // With no profiles, the first failure is rethrown so a single bad link reports its own
        // reason; the generic message appears only when no link was found.
        if (profiles.Count == 0)
        {
            throw firstError ?? new ConfigurationParseException("No supported VLESS, VMess, Trojan, or Shadowsocks servers were found.");
        }
        return profiles;
    }

    private static IEnumerable<string> ExtractLinks(string input)
    {
        foreach (Match match in ShareLinkRegex().Matches(input))
        {
            var link = match.Value.Trim().TrimEnd('\r', '\n', ' ', '\t', ',', ';');
            if (IsShareLink(link)) yield return link;
        }
    }

    /// <summary>
    /// Shared by VLESS and Trojan: the userinfo becomes the UUID or password, query parameters fill
    /// the transport and TLS fields, and the fragment becomes the display name.
    /// </summary>
    private static ProxyProfile ParseStandardUri(string value, ProxyProtocol protocol)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host)) throw new ConfigurationParseException("The configuration URL is invalid.");
        // Uri reports -1 when a link omits the port and the scheme has no default, so a link
        // without a port is rejected here.
        if (uri.Port is <= 0 or > 65535) throw new ConfigurationParseException("The server port is missing or invalid.");
        // Only the text before the first colon in the userinfo is used, so "id:extra@host" yields
        // "id".
        var credential = Uri.UnescapeDataString(uri.UserInfo.Split(':')[0]);
        if (string.IsNullOrWhiteSpace(credential)) throw new ConfigurationParseException("Authentication information is missing.");
        var query = ParseQuery(uri.Query);
        var security = Get(query, "security");
        var transport = ParseTransport(Get(query, "type"));
        var path = Get(query, "path");
        // XHTTP extras are validated only for the xhttp transport. Only WebSocket may move an "ed"
        // value out of the path; other transports keep the path unchanged with no early data.
        var xhttpExtra = transport == TransportType.Xhttp ? ParseXhttpExtra(Get(query, "extra")) : null;
        var websocket = transport == TransportType.WebSocket ? ParseWebSocketOptions(path, query) : new WebSocketOptions(path, 0);
        // Trojan defaults to "tls" when no security is given, while VLESS leaves it null. IPv6
        // brackets are trimmed from the host, and fields with alternate key names take the first
        // nonblank one.
        return new ProxyProfile
        {
            Name = DecodeName(uri.Fragment, uri.Host), ProtocolType = protocol, Server = uri.Host.Trim('[', ']'), Port = uri.Port,
            Uuid = protocol == ProxyProtocol.Vless ? credential : null,
            Password = protocol == ProxyProtocol.Trojan ? credential : null, Transport = transport,
            Security = protocol == ProxyProtocol.Trojan && string.IsNullOrWhiteSpace(security) ? "tls" : security,
            ServerName = Get(query, "sni", "serverName"), Fingerprint = Get(query, "fp"), Alpn = ParseList(Get(query, "alpn")),
            AllowInsecure = ParseBoolean(Get(query, "allowInsecure", "insecure")),
            PublicKey = Get(query, "pbk", "publicKey"), ShortId = Get(query, "sid", "shortId"), Flow = Get(query, "flow"),
            Encryption = Get(query, "encryption"), Host = Get(query, "host"), Path = websocket.Path,
            XhttpMode = transport == TransportType.Xhttp ? ParseXhttpMode(Get(query, "mode")) : null,
            XhttpExtra = xhttpExtra,
            MaxEarlyData = websocket.MaxEarlyData, EarlyDataHeaderName = websocket.EarlyDataHeaderName,
            ServiceName = Get(query, "serviceName", "service_name"),
            SpiderX = Get(query, "spx", "spiderX"),
            RawLink = value
        };
    }

    /// <summary>
    /// The payload after the scheme is base64 JSON; any "#" fragment is dropped before decoding
    /// because the name comes from the JSON "ps" field.
    /// </summary>
    private static ProxyProfile ParseVmess(string value)
    {
        var payload = value["vmess://".Length..];
        var encoded = Uri.UnescapeDataString(payload.Split('#', 2)[0]);
        // Base64 that fails to decode gives null here, and decoded text that is not JSON fails in
        // JsonDocument.Parse, so both end in the same message.
        var json = DecodeBase64(encoded);
        if (string.IsNullOrWhiteSpace(json)) throw new ConfigurationParseException("The encoded VMess configuration is invalid.");
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var server = JsonString(root, "add");
            var id = JsonString(root, "id");
            // JsonInt accepts the port as a number or a numeric string and otherwise gives 0,
            // which the range check below rejects.
            var port = JsonInt(root, "port");
            if (string.IsNullOrWhiteSpace(server)) throw new ConfigurationParseException("The server address is missing.");
            if (port is <= 0 or > 65535) throw new ConfigurationParseException("The server port is missing or invalid.");
            if (string.IsNullOrWhiteSpace(id)) throw new ConfigurationParseException("Authentication information is missing.");
            var network = JsonString(root, "net");
            var tls = JsonString(root, "tls");
            var name = JsonString(root, "ps");
            // Encryption defaults to "auto" when "scy" is absent, and for gRPC the "path" field
            // also serves as the service name.
            return new ProxyProfile
            {
                Name = string.IsNullOrWhiteSpace(name) ? server : name, ProtocolType = ProxyProtocol.Vmess, Server = server, Port = port,
                Uuid = id, Transport = ParseTransport(network), Security = string.IsNullOrWhiteSpace(tls) ? null : tls,
                ServerName = JsonString(root, "sni"), Fingerprint = JsonString(root, "fp"),
                Encryption = JsonString(root, "scy") ?? "auto", AlterId = JsonInt(root, "aid"), Host = JsonString(root, "host"),
                Path = JsonString(root, "path"),
                ServiceName = string.Equals(network, "grpc", StringComparison.OrdinalIgnoreCase) ? JsonString(root, "path") : null,
                RawLink = value
            };
        }
        catch (JsonException) { throw new ConfigurationParseException("The encoded VMess configuration is invalid."); }
    }

    private static ProxyProfile ParseShadowsocks(string value)
    {
        var payload = value["ss://".Length..];
        var fragmentIndex = payload.IndexOf('#');
        var name = fragmentIndex >= 0 ? Uri.UnescapeDataString(payload[(fragmentIndex + 1)..]) : null;
        var body = (fragmentIndex >= 0 ? payload[..fragmentIndex] : payload).Split('?', 2)[0];
        string userInfo;
        string endpoint;
        // Splitting at the last "@" keeps an "@" inside the password with the credentials.
        var separator = body.LastIndexOf('@');
        if (separator >= 0)
        {
            var credentialValue = Uri.UnescapeDataString(body[..separator]);
            // A credential that decodes as base64 is used decoded; otherwise it is used as
            // written, which is how the plain "method:password" form gets through, since the colon
            // makes decoding fail.
            userInfo = DecodeBase64(credentialValue) ?? credentialValue;
            endpoint = body[(separator + 1)..];
        }
        else
        {
            var decoded = DecodeBase64(body);
            if (decoded == null || (separator = decoded.LastIndexOf('@')) < 0) throw new ConfigurationParseException("The encoded Shadowsocks configuration is invalid.");
            userInfo = decoded[..separator];
            endpoint = decoded[(separator + 1)..];
        }
        var passwordIndex = userInfo.IndexOf(':');
        // Requires a nonempty method before the first colon and a nonempty password after it, so
        // "aes-256-gcm:" is rejected; the password may contain more colons.
        if (passwordIndex <= 0 || passwordIndex == userInfo.Length - 1) throw new ConfigurationParseException("Authentication information is missing.");
        // A dummy scheme and userinfo are prefixed so Uri can split host, IPv6 brackets and port;
        // a missing port gives -1 and is rejected next.
        if (!Uri.TryCreate("ss://placeholder@" + endpoint, UriKind.Absolute, out var endpointUri) || string.IsNullOrWhiteSpace(endpointUri.Host)) throw new ConfigurationParseException("The Shadowsocks server address is invalid.");
        if (endpointUri.Port is <= 0 or > 65535) throw new ConfigurationParseException("The server port is missing or invalid.");
        var encryption = userInfo[..passwordIndex];
        // The cipher name is stored in both Security and Encryption, and the transport is always
        // TCP.
        return new ProxyProfile { Name = string.IsNullOrWhiteSpace(name) ? endpointUri.Host : name, ProtocolType = ProxyProtocol.Shadowsocks, Server = endpointUri.Host.Trim('[', ']'), Port = endpointUri.Port, Password = userInfo[(passwordIndex + 1)..], Transport = TransportType.Tcp, Security = encryption, Encryption = encryption, RawLink = value };
    }

    /// <summary>
    /// Splits on "&amp;" and then on the first "=" only, so values may contain "="; a key without
    /// "=" maps to an empty string, which Get treats as absent.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = item.Split('=', 2);
            values[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
        }
        return values;
    }

    /// <summary>
    /// Returns the first key whose value is nonblank, so aliases such as "sni" then "serverName"
    /// act as ordered fallbacks.
    /// </summary>
    private static string? Get(Dictionary<string, string> values, params string[] keys)
    {
        foreach (var key in keys) if (values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value;
        return null;
    }

    private sealed record WebSocketOptions(string? Path, int MaxEarlyData, string? EarlyDataHeaderName = null);

    /// <summary>
    /// The early-data limit comes from "ed" or "max_early_data" on the link, but a positive "ed"
    /// inside the path's own query overrides it and is removed, e.g. "/ws?ed=2048&amp;x=1" gives
    /// 2048 and "/ws?x=1".
    /// </summary>
    private static WebSocketOptions ParseWebSocketOptions(string? path, Dictionary<string, string> outerQuery)
    {
        var maxEarlyData = ParseEarlyData(Get(outerQuery, "ed", "max_early_data"));
        var headerName = Get(outerQuery, "eh", "early_data_header_name");
        var normalizedPath = path;
        if (!string.IsNullOrWhiteSpace(path))
        {
            var queryIndex = path.IndexOf('?');
            // A "?" as the last character of the path leaves the path untouched.
            if (queryIndex >= 0 && queryIndex < path.Length - 1)
            {
                var pathQuery = ParseQuery(path[(queryIndex + 1)..]);
                var pathEarlyData = ParseEarlyData(Get(pathQuery, "ed"));
                // An "ed" in the path that is zero or not a number leaves the path exactly as
                // given, including that parameter.
                if (pathEarlyData > 0)
                {
                    maxEarlyData = pathEarlyData;
                    pathQuery.Remove("ed");
                    normalizedPath = path[..queryIndex];
                    if (pathQuery.Count > 0)
                    {
                        // The remaining pairs are escaped again, so their encoding can differ from
                        // the original path text.
                        normalizedPath += "?" + string.Join('&', pathQuery.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
                    }
                }
            }
        }
        // When early data is on and no header name was given, Sec-WebSocket-Protocol is assumed.
        if (maxEarlyData > 0 && string.IsNullOrWhiteSpace(headerName)) headerName = "Sec-WebSocket-Protocol";
        return new WebSocketOptions(normalizedPath, maxEarlyData, headerName);
    }

    /// <summary>
    /// A missing or non-numeric value means no early data; results are clamped to 0..8192, so "-5"
    /// gives 0 and "10000" gives 8192.
    /// </summary>
    private static int ParseEarlyData(string? value)
    {
        if (!int.TryParse(value, out var result)) return 0;
        return Math.Clamp(result, 0, 8192);
    }

    /// <summary>
    /// A blank value means "auto"; anything else is trimmed and lowercased and must be one of the
    /// four modes, so "Packet-Up" becomes "packet-up" and "fast" throws.
    /// </summary>
    private static string ParseXhttpMode(string? value)
    {
        var mode = string.IsNullOrWhiteSpace(value) ? "auto" : value.Trim().ToLowerInvariant();
        if (mode is not ("auto" or "packet-up" or "stream-up" or "stream-one"))
        {
            throw new ConfigurationParseException("Unsupported XHTTP mode: " + mode + ".");
        }
        return mode;
    }

    /// <summary>
    /// Values longer than 65536 characters are rejected before parsing; the rest must be a JSON
    /// object, whose raw text is returned.
    /// </summary>
    private static string? ParseXhttpExtra(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (value.Length > 64 * 1024)
        {
            throw new ConfigurationParseException("The XHTTP extra settings are too large.");
        }
        try
        {
            using var document = JsonDocument.Parse(value);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new ConfigurationParseException("The XHTTP extra settings must be a JSON object.");
            }
            return document.RootElement.GetRawText();
        }
        catch (JsonException)
        {
            throw new ConfigurationParseException("The XHTTP extra settings contain invalid JSON.");
        }
    }

    /// <summary>
    /// Only "1", "true", "yes" or "on", in any case and with spaces trimmed, count as true; null
    /// and any other value are false.
    /// </summary>
    private static bool ParseBoolean(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is "1" or "true" or "yes" or "on";
    }

    /// <summary>
    /// Splits on commas, trims entries, drops empty ones and removes case-insensitive duplicates
    /// keeping the first, e.g. "h2, H2,http/1.1" gives ["h2", "http/1.1"].
    /// </summary>
    private static List<string> ParseList(string? value) => string.IsNullOrWhiteSpace(value) ? [] : value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Matching is case-insensitive, and any unknown or missing name falls back to TCP.
    /// </summary>
    private static TransportType ParseTransport(string? value) => value?.ToLowerInvariant() switch
    {
        "ws" or "websocket" => TransportType.WebSocket,
        "grpc" => TransportType.Grpc,
        "httpupgrade" => TransportType.HttpUpgrade,
        "xhttp" or "splithttp" => TransportType.Xhttp,
        _ => TransportType.Tcp
    };

    /// <summary>
    /// The fragment is unescaped and trimmed; a blank name falls back to the host, and longer names
    /// are cut to 120 characters.
    /// </summary>
    private static string DecodeName(string fragment, string fallback)
    {
        var name = Uri.UnescapeDataString(fragment.TrimStart('#')).Trim();
        return string.IsNullOrWhiteSpace(name) ? fallback : name[..Math.Min(name.Length, 120)];
    }

    private static bool IsShareLink(string value) =>
        value.StartsWith("vless://", StringComparison.OrdinalIgnoreCase) ||
        value.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase) ||
        value.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase) ||
        value.StartsWith("ss://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Accepts the standard and URL-safe alphabets and missing padding: whitespace is removed, "-"
    /// and "_" become "+" and "/", and "=" is added up to a multiple of four, e.g. six characters
    /// get two. Input that still fails to decode returns null.
    /// </summary>
    private static string? DecodeBase64(string input)
    {
        var text = new string(input.Where(character => !char.IsWhiteSpace(character)).ToArray()).Replace('-', '+').Replace('_', '/');
        text += new string('=', (4 - text.Length % 4) % 4);
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(text)); }
        catch { return null; }
    }

    /// <summary>
    /// Missing properties give null; non-string values are returned as their JSON text, so a number
    /// 443 reads as "443".
    /// </summary>
    private static string? JsonString(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value)) return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    /// <summary>
    /// Missing properties give 0; JSON numbers within Int32 range and strings holding an integer
    /// such as "443" are accepted, and anything else gives 0.
    /// </summary>
    private static int JsonInt(JsonElement root, string property)
    {
        if (!root.TryGetProperty(property, out var value)) return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        return int.TryParse(value.ToString(), out number) ? number : 0;
    }

    /// <summary>
    /// Case-insensitive scheme followed by at least one character, stopping at whitespace, angle
    /// brackets or quotes, so links embedded in HTML or JSON end at their delimiter.
    /// </summary>
    [GeneratedRegex(@"(?i)(?:vless|vmess|trojan|ss)://[^\s<>""']+")]
    private static partial Regex ShareLinkRegex();
}
