namespace Application.Dtos;

/// <summary>An alert for a user. No present code reads a member of it, so it holds none yet.</summary>
public sealed class AlertDto
{
}
