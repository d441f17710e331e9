using Application.ServiceInterfaces;

namespace DI.Auth;

/// <summary>The hub's public signing key that this build carries: none, so every entitlement and
/// dev-key verification refuses.</summary>
public sealed class BuiltInHubKey : IHubKeyProvider
{
    public string PublicKeyPem => "";
    public bool Available => false;
}
