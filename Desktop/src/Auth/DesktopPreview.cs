namespace GALLANIX.Desktop.Auth;

/// <summary>
/// A developer's preview on this desktop process: the edition and role to view the app as.
/// Held in memory only, so a restart returns to the defaults.
/// </summary>
public static class DesktopPreview
{
    /// <summary>The previewed edition ("community" or "professional"); null for none.</summary>
    public static string? Mode { get; set; }

    /// <summary>The previewed role: "developer" (the default) or "administrator".</summary>
    public static string Role { get; set; } = "developer";

    /// <summary>The previewed edition, or <paramref name="detected"/> when none is set.</summary>
    public static string ModeOr(string detected) =>
        string.IsNullOrWhiteSpace(Mode) ? detected : Mode.Trim().ToLowerInvariant();
}
