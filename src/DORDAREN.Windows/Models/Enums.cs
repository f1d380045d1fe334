namespace DORDAREN.Windows.Models;

public enum ProxyProtocol { Vless, Vmess, Trojan, Shadowsocks }

public enum TransportType { Tcp, WebSocket, Grpc, HttpUpgrade, Xhttp }

/// <summary>SystemProxy comes first, so it is the default of a new AppSettings.</summary>
public enum ConnectionMode { SystemProxy, FullDeviceTunnel }

public enum DnsPreset { CloudflareAndGoogle, Cloudflare, Google, Quad9, Local, Custom }

/// <summary>Both config builders write the lower-cased name.</summary>
public enum CoreLogLevel { Debug, Info, Warning, Error }

public enum MultiplexProtocol { H2Mux, SMux, YaMux }
