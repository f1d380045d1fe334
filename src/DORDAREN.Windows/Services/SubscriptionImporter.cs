/*
 * Downloads a subscription with the configured User-Agent, parses the response body into profiles,
 * and takes a display name and a quota from the response headers. ImportAsync uses Header to read
 * both headers and ReadUsage to turn the quota header into byte counts and an expiry time.
 */
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

public sealed record SubscriptionImport(string SuggestedName, IReadOnlyList<ProxyProfile> Profiles, SubscriptionUsage? Usage);

/// <summary>Downloads a subscription and reads its servers, its title and its quota.</summary>
public sealed class SubscriptionImporter
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<SubscriptionImport> ImportAsync(string url, AppSettings settings)
    {
        // new Uri throws on a relative or malformed address. Plain HTTP is refused unless Settings
        // allows it.
        var uri = new Uri(url.Trim());
        if (uri.Scheme == Uri.UriSchemeHttp && !settings.AllowInsecureSubscriptions)
            throw new InvalidOperationException("This subscription uses insecure HTTP. Turn on \"Allow insecure HTTP subscriptions\" in Settings to import it.");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.TryAddWithoutValidation("User-Agent", settings.SubscriptionUserAgent);
        using var response = await Client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The subscription could not be downloaded ({(int)response.StatusCode} {response.ReasonPhrase}).");
        var profiles = ConfigurationParser.ParseMany(await response.Content.ReadAsStringAsync());
        // A missing or blank profile-title header makes the group take the URL's host name
        // instead.
        var title = Header(response, "profile-title")?.Trim();
        return new SubscriptionImport(string.IsNullOrEmpty(title) ? uri.Host : title, profiles, ReadUsage(Header(response, "subscription-userinfo")));
    }

    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>Reads "upload=…; download=…; total=…; expire=…" (bytes, and Unix seconds).</summary>
    private static SubscriptionUsage? ReadUsage(string? header)
    {
        if (header is null) return null;
        var values = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // A part without '=' or with a non-numeric value is dropped, and a repeated name keeps its
        // last value. Names are matched without regard to case.
        foreach (var part in header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);
            if (pair.Length == 2 && long.TryParse(pair[1], out var value)) values[pair[0]] = value;
        }
        // A missing name reads as 0, so an absent total shows as zero bytes. An expire value of 0
        // or less gives no expiry date.
        var expire = values.GetValueOrDefault("expire");
        return new SubscriptionUsage
        {
            UploadBytes = values.GetValueOrDefault("upload"),
            DownloadBytes = values.GetValueOrDefault("download"),
            TotalBytes = values.GetValueOrDefault("total"),
            ExpiresAt = expire > 0 ? DateTimeOffset.FromUnixTimeSeconds(expire) : null
        };
    }
}
