// Stand-in for WebsiteMembershipService, the client of the DORDAREN membership website and its
// store (sign-in and billing), which are not rebuilt here. It is compiled into the program and
// always answers unpaid: a verified, inactive membership with no prices and no premium servers.
// Purchase, restore and redeem never activate.
using DORDAREN.Windows.Models;

namespace DORDAREN.Windows.Services;

public sealed record MembershipStatus(bool Verified, bool IsActive, string Message);

public sealed record MembershipOffers(string? MonthlyPrice, string? YearlyPrice);

public sealed class WebsiteMembershipService
{
    private const string Unpaid = "No active DORDAREN membership. Premium servers need a membership.";

    public bool IsLinkPending => false;

    public void SetWindowHandle(IntPtr handle) { }

    public Task<MembershipStatus> GetStatusAsync() => Task.FromResult(new MembershipStatus(true, false, Unpaid));

    public Task<IReadOnlyList<ProxyProfile>> GetPremiumServersAsync() => Task.FromResult<IReadOnlyList<ProxyProfile>>([]);

    public Task<MembershipOffers> GetOffersAsync() => Task.FromResult(new MembershipOffers(null, null));

    public Task SignOutAsync() => Task.CompletedTask;

    public Task<MembershipStatus> PurchaseAsync(string productId) =>
        Task.FromResult(new MembershipStatus(true, false, "The membership store is not available. " + Unpaid));

    public Task<MembershipStatus> RedeemAsync(string code) => Task.FromResult(new MembershipStatus(true, false,
        string.IsNullOrWhiteSpace(code) ? "Enter a redeem code first." : "That redeem code could not be activated. " + Unpaid));
}
