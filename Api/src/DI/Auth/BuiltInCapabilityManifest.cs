using Application.ServiceInterfaces;

namespace DI.Auth;

/// <summary>The capabilities that this build's editions and add-ons give. It is built in, so no
/// setting can widen an edition; this build names no capability, so each set is empty.</summary>
public sealed class BuiltInCapabilityManifest : ICapabilityManifest
{
    public IReadOnlyCollection<string> ForTier(string tier) => [];
    public IReadOnlyCollection<string> ForAddon(string addon) => [];
}
