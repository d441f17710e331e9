namespace Application.ServiceInterfaces;

/// <summary>Reports whether newer release data is available for this install.</summary>
public interface IReleaseDataCheck
{
    /// <summary>The state ("blocked", "unavailable", "available" or "current") and a sentence for people.</summary>
    Task<(string state, string detail)> CheckAsync(CancellationToken ct);
}
