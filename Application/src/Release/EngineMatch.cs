namespace Application.Release;

/// <summary>How a data directory's major version relates to the engine's.</summary>
public enum EngineMatch
{
    Unknown,
    Same,
    DataOlder,
    DataNewer,
}
