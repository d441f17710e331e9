using Application.Entitlement;

namespace Application.ServiceInterfaces;

/// <summary>Where the purchase pages for this install come from.</summary>
public interface ICheckoutLinkSource
{
    /// <summary>The links, or null when there are none or they cannot be had.</summary>
    Task<CheckoutLinks?> GetLinksAsync(CancellationToken ct = default);
}
