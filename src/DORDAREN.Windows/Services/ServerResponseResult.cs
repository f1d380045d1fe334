namespace DORDAREN.Windows.Services;

/// <summary>Server response measurement.</summary>
public sealed record ServerResponseResult(int? Milliseconds, bool ProxyVerified, string Message);
