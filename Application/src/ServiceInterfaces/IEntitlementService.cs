using Application.Dtos;

namespace Application.ServiceInterfaces;

/// <summary>Activates a signed entitlement document.</summary>
public interface IEntitlementService
{
    /// <summary>Verifies the document and, when it passes, stores it.</summary>
    Task<ActivateEntitlementResponseDto> ActivateAsync(ActivateEntitlementRequest request, CancellationToken ct = default);
}
