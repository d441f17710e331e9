/*
 * Tells the rest of the program that this installation is multi-user and names its edition
 * "server".
 */
using Application.Edition;

namespace DI.Auth;

/// <summary>The multi-user server installation.</summary>
public sealed class ServerEdition : IEditionProfile
{
    public bool IsSingleUser => false;
    public string EditionName => "server";
}
