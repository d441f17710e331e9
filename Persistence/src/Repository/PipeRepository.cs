/*
 * Reads pipes and their ordered steps from a_pipe and a_pipestep. The listing and the active-pipe
 * lookup sort alike, by priority with a missing priority counted as 100 and then by pipeid, so the
 * lookup returns the first active pipe for the source in that order.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>a_pipe rows and their ordered a_pipestep rows.</summary>
public sealed class PipeRepository : IPipeRepository
{
    private readonly PgConnectionFactory _pg;

    public PipeRepository(PgConnectionFactory pg) => _pg = pg;

    public async Task<IReadOnlyList<PipeSummaryDto>> ListByTypeAsync(string pipeType, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // A missing name becomes empty and a missing active flag becomes false.
        return (await conn.QueryAsync<PipeSummaryDto>(new CommandDefinition("""
            SELECT pipeid AS PipeId, coalesce(name::text, '') AS Name, coalesce(active, false) AS Active
            FROM   a_pipe
            WHERE  pipetype = @pipeType::citext
            ORDER  BY coalesce(priority, 100), pipeid
            """, new { pipeType }, cancellationToken: ct))).AsList();
    }

    public async Task<(PipeDto Pipe, string Name)?> GetAsync(int pipeId, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // The pipe's head row and its steps are read as two queries on the same open connection.
        var heads = (await conn.QueryAsync<(int PipeId, string? SourceTable, string Name)>(new CommandDefinition(
            "SELECT pipeid, sourcetable::text, coalesce(name::text, '') FROM a_pipe WHERE pipeid = @pipeId",
            new { pipeId }, cancellationToken: ct))).AsList();
        // An unknown pipe returns null before the steps are queried.
        if (heads.Count == 0) return null;
        var head = heads[0];

        // pipestepid breaks ties between steps sharing a position.
        var steps = (await conn.QueryAsync<PipeStepDto>(new CommandDefinition("""
            SELECT position AS Position, targettype::text AS TargetType, targetid AS TargetId
            FROM   a_pipestep
            WHERE  pipeid = @pipeId
            ORDER  BY position, pipestepid
            """, new { pipeId }, cancellationToken: ct))).AsList();
        return (new PipeDto { PipeId = head.PipeId, SourceTable = head.SourceTable, Steps = steps }, head.Name);
    }

    public async Task<int?> FindActiveForSourceAsync(string sourceTable, CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Null when no active pipe reads from the table; of a pipe with no priority (100) and one
        // with priority 50, the 50 wins.
        return await conn.ExecuteScalarAsync<int?>(new CommandDefinition("""
            SELECT pipeid FROM a_pipe
            WHERE  sourcetable = @sourceTable::citext AND coalesce(active, false)
            ORDER  BY coalesce(priority, 100), pipeid
            LIMIT  1
            """, new { sourceTable }, cancellationToken: ct));
    }
}
