/*
 * Both members are constants, so every installation using this profile reports single-user and the
 * edition name "desktop".
 */
using Application.Edition;

namespace GALLANIX.Desktop.Auth;

/// <summary>The single-user desktop installation.</summary>
public sealed class DesktopEdition : IEditionProfile
{
    public bool IsSingleUser => true;
    public string EditionName => "desktop";
}
