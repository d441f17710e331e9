/*
 * Reads the stored settings of the active external-threat scans and the domains they may target,
 * each with one query on its own connection.
 */
using Application.RepositoryInterfaces;
using Dapper;

namespace Persistence.Repository;

/// <summary>The stored settings of the active external-threat scans and the domains they may target.</summary>
public sealed class ExternalThreatRepository : IExternalThreatRepository
{
    private readonly PgConnectionFactory _pg;

    public ExternalThreatRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>Every stored setting, keyed without regard to case.</summary>
    public async Task<IReadOnlyDictionary<string, string>> GetActiveSettingsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        var rows = await conn.QueryAsync<(string Key, string Value)>(new CommandDefinition(
            "SELECT key::text, coalesce(value, '') FROM externalthreat_activesetting", cancellationToken: ct));
        // Keys are matched without regard to case, so two stored keys differing only in case make
        // ToDictionary throw; a null value comes back as an empty string.
        return rows.ToDictionary(r => r.Key, r => r.Value, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<AuthorizedDomainRow>> GetAuthorizedDomainsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Domains come back in ascending order, and the quoted alias keeps Domain's case so it
        // maps to the row's property.
        return [.. await conn.QueryAsync<AuthorizedDomainRow>(new CommandDefinition(
            "SELECT domain::text AS \"Domain\" FROM externalthreat_authorizeddomain ORDER BY domain", cancellationToken: ct))];
    }
}
