namespace Application.Dtos;

/// <summary>An alert for a user, as "alert-post" wrote it.</summary>
public sealed class AlertDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Message { get; set; } = "";
    public string Url { get; set; } = "";
    public bool Sticky { get; set; }
    public DateTime? Created { get; set; }
}
