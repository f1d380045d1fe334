using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

/// <summary>The premium source, filled from the membership's server list.</summary>
public static class PremiumServers
{
    public static readonly Guid SourceId = new("b3a9d7e4-52c1-4f08-8e6d-91a04c7f2e35");

    /// <summary>Keeps a premium source with exactly the given profiles; an empty list removes it.</summary>
    public static void MergeIntoState(PersistedAppState state, IReadOnlyList<ProxyProfile> premium)
    {
        state.Profiles.RemoveAll(profile => profile.SourceId == SourceId);
        state.Subscriptions.RemoveAll(source => source.Id == SourceId);
        if (premium.Count == 0) return;
        var source = new SubscriptionSource { Id = SourceId, Name = "Premium servers", Url = "", ServerCount = premium.Count };
        state.Subscriptions.Add(source);
        foreach (var profile in premium)
        {
            profile.SourceId = SourceId;
            profile.SourceName = source.Name;
            state.Profiles.Add(profile);
        }
    }
}
