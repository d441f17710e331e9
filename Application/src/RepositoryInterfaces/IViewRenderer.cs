namespace Application.RepositoryInterfaces;

/// <summary>Runs a view's SELECT and formats each field with its field pattern.</summary>
public interface IViewRenderer
{
    Task<ViewRenderedPage> RenderPageAsync(string viewSql, string sq2Template, string styles,
        string jsonMarker, int timeoutSeconds, CancellationToken ct = default);
}

/// <summary>The page's rows, each encoded as JSON, and the view's total when it carries one.</summary>
public sealed record ViewRenderedPage(List<string> Rows, int? Total);
