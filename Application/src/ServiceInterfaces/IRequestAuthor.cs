namespace Application.ServiceInterfaces;

/// <summary>The user the current request acts for, recorded on each database connection.</summary>
public interface IRequestAuthor
{
    /// <summary>The user's name; null when unknown.</summary>
    string? Current { get; }
}
