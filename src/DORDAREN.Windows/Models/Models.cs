/*
 * Defines the data saved as the application's state, along with the proxy server profile and
 * subscription records it contains. PersistedAppState is the root and holds the profiles, the
 * optional selected profile id, the subscriptions and the settings. Properties marked JsonIgnore
 * are derived for display and are not serialized. SubscriptionUsage turns the raw traffic counters
 * into a clamped usage fraction.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DORDAREN.Windows.Models;

public sealed class PersistedAppState
{
    /// <summary>
    /// A newly created state starts at version 4. A deserialized file whose JSON includes this
    /// property replaces the initializer value.
    /// </summary>
    public int SchemaVersion { get; set; } = 4;

    public List<ProxyProfile> Profiles { get; set; } = [];
    public Guid? SelectedProfileId { get; set; }
    public List<SubscriptionSource> Subscriptions { get; set; } = [];
    public AppSettings Settings { get; set; } = new();
}

public sealed class ProxyProfile
{
    /// <summary>
    /// Each new profile gets a fresh id. When the JSON carries an id, deserialization overwrites
    /// it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Server";
    public ProxyProtocol ProtocolType { get; set; }
    public string Server { get; set; } = "";
    public int Port { get; set; }
    public string Uuid { get; set; }

    public string Password { get; set; }
    public TransportType Transport { get; set; }
    public string Security { get; set; }
    public string ServerName { get; set; } // SNI
    public string Fingerprint { get; set; }
    public bool AllowInsecure { get; set; }
    public List<string> Alpn { get; set; } = [];

    // Reality
    public string PublicKey { get; set; }
    public string ShortId { get; set; }

    // VLESS/VMESS options
    public string Flow { get; set; }
    public string Encryption { get; set; }
    public int AlterId { get; set; }

    // Transport options
    public string Host { get; set; }
    public string Path { get; set; }
    public string XhttpMode { get; set; }
    public string XhttpExtra { get; set; }
    public int MaxEarlyData { get; set; }
    public string EarlyDataHeaderName { get; set; }
    public string ServiceName { get; set; } // gRPC

    public string SpiderX { get; set; }
    public string RawLink { get; set; } = "";
    public Guid? SourceId { get; set; }
    public string SourceName { get; set; }

    [JsonIgnore]
    public string ProtocolLabel => ProtocolType switch
    {
        ProxyProtocol.Vless => "VLESS",
        ProxyProtocol.Vmess => "VMESS",
        ProxyProtocol.Trojan => "TROJAN",
        _ => "SHADOWSOCKS"
    };

    [JsonIgnore]
    public string TransportLabel => Transport switch
    {
        TransportType.WebSocket => "WEBSOCKET",
        TransportType.Grpc => "GRPC",
        TransportType.HttpUpgrade => "HTTP UPGRADE",
        TransportType.Xhttp => "XHTTP",
        _ => "TCP"
    };

    [JsonIgnore]
    public string Address => $"{Server}:{Port}";
}

public sealed class SubscriptionUsage
{
    public long UploadBytes { get; set; }
    public long DownloadBytes { get; set; }
    public long TotalBytes { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>Bytes already consumed; never negative.</summary>
    public long UsedBytes => Math.Max(0, UploadBytes + DownloadBytes);

    /// <summary>0..1 fraction of the quota used (0 when no quota is declared).</summary>
    public double Fraction => TotalBytes > 0
        ? Math.Clamp((double)UsedBytes / TotalBytes, 0, 1)
        : 0;
}

public sealed class SubscriptionSource
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Subscription";
    public string Url { get; set; } = "";
    public int ServerCount { get; set; }
    /// <summary>
    /// Initialized when the object is created, so a freshly created source looks just updated until
    /// a real refresh sets this value.
    /// </summary>
    public DateTimeOffset LastUpdated { get; set; } = DateTimeOffset.UtcNow;
    public SubscriptionUsage Usage { get; set; }
}
