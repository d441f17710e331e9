namespace Application.ServiceInterfaces;

/// <summary>The hub's public signing key, against which entitlements and dev keys are verified.</summary>
public interface IHubKeyProvider
{
    /// <summary>The PEM of the key; empty when there is none.</summary>
    string PublicKeyPem { get; }

    /// <summary>Whether a key is present; without one every verification refuses.</summary>
    bool Available { get; }
}
