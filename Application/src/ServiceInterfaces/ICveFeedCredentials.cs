namespace Application.ServiceInterfaces;

/// <summary>The hub and token for the CVE feed.</summary>
public interface ICveFeedCredentials
{
    /// <summary>The hub's base URL without a trailing slash; empty when none is configured.</summary>
    string HubUrl { get; }

    /// <summary>The token the hub takes; empty when there is none.</summary>
    string Token { get; }
}
