namespace Application.Edition;

/// <summary>
/// The kind of installation the program runs as.
/// </summary>
public interface IEditionProfile
{
    /// <summary>
    /// True when this is the single-user desktop installation.
    /// </summary>
    bool IsSingleUser { get; }

    /// <summary>
    /// The name of the edition.
    /// </summary>
    string EditionName { get; }

    /// <summary>
    /// The counterpart to <see cref="IsSingleUser"/>.
    /// </summary>
    bool IsServer => !IsSingleUser;
}
