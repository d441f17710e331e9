namespace Application.ServiceInterfaces;

/// <summary>The capabilities each edition and each add-on gives.</summary>
public interface ICapabilityManifest
{
    /// <summary>What the edition adds over the editions ranked below it; empty for an unknown one.</summary>
    IReadOnlyCollection<string> ForTier(string tier);

    /// <summary>What the add-on gives; empty for an unknown one.</summary>
    IReadOnlyCollection<string> ForAddon(string addon);
}
