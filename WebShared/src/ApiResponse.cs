namespace API.Authorization;

/// <summary>The JSON envelope of an API answer.</summary>
public sealed class ApiResponse<T>
{
    /// <summary>A failed answer carrying only its message.</summary>
    public ApiResponse(string message)
    {
        Message = message;
    }

    public bool Success { get; init; }
    public string Message { get; init; }
    public T? Data { get; init; }
}
