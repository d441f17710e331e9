using System.Linq;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;

namespace Persistence.Repository;

/// <summary>
/// Postgres translations of the legacy Access queries in LicenceProcessing.cs:
///   xAEdit_GetLGeditCurrentSiteLicences          (SELECT getGlobalProperty('SiteReference'))
///   xGetLGeditCurrentSiteLicences                (SELECT site, server, format(expirydate,'DD/MM/YYYY') AS expirydate_, LicenceKey FROM A_Licence WHERE site = ? ORDER BY server)
///   xLicenceDaysRemainingSQL_ExistingLicenceTable(DELETE FROM A_Licence WHERE site LIKE ?)
///   xAEdit_UpdateLgLicence                       (UPDATE A_Licence SET expirydate=?, licencekey=?, createdon=now() WHERE site=? AND server=?)
///   xAEdit_InsertLgLicence                       (technet pattern: UPDATE ; INSERT SELECT WHERE NOT EXISTS)
/// </summary>
public sealed class LicenceRepository : ILicenceRepository
{
    private readonly PgConnectionFactory _pg;

    public LicenceRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// Each call opens and disposes its own connection, so no two methods here share a transaction.
    /// </summary>
    private NpgsqlConnection Conn() => _pg.Create();

    public async Task<LicencesResponseDto> GetCurrentSiteLicencesAsync(CancellationToken ct = default)
    {
        using var conn = Conn();
        await conn.OpenAsync(ct);

        // An unset SiteReference becomes an empty string, so the query then returns only rows
        // whose Site is empty, never rows with a NULL Site.
        var siteReference =
            await conn.ExecuteScalarAsync<string>(new CommandDefinition(
                "SELECT coalesce(getglobalproperty('SiteReference'), '') AS SiteReference", cancellationToken: ct))
            ?? "";

        // ExpiryDate comes back as DD/MM/YYYY, the form UpsertLicenceAsync parses.
        var licences = (await conn.QueryAsync<LicenceItemDto>(new CommandDefinition(
            """
            SELECT
                coalesce(Site,       '')          AS Site,
                coalesce(server,     '')          AS "Server",
                coalesce(to_char(ExpiryDate, 'DD/MM/YYYY'), '') AS ExpiryDate,
                coalesce(LicenceKey, '')          AS LicenceKey
            FROM A_Licence
            WHERE Site = @site
            ORDER BY server
            """, new { site = siteReference }, cancellationToken: ct))).ToList();

        return new LicencesResponseDto { SiteReference = siteReference, Licences = licences };
    }

    /// <summary>Access LIKE ? on a table whose column is literally named `site`; `*` was the wildcard.</summary>
    public async Task<int> DeleteBySitePatternAsync(string sitePattern, CancellationToken ct = default)
    {
        using var conn = Conn();
        await conn.OpenAsync(ct);
        // The pattern goes to LIKE unchanged, so callers must supply the % and _ wildcards.
        // Returns the number of rows deleted.
        return await conn.ExecuteAsync(new CommandDefinition(
            "DELETE FROM A_Licence WHERE Site LIKE @pattern", new { pattern = sitePattern }, cancellationToken: ct));
    }

    /// <summary>
    /// An empty ExpiryDate is stored as NULL. Any other value must parse as DD/MM/YYYY, or the
    /// command fails.
    /// </summary>
    public async Task UpsertLicenceAsync(LicenceItemDto item, CancellationToken ct = default)
    {
        using var conn = Conn();
        await conn.OpenAsync(ct);
        // The technet pattern: update an existing (site, server) row, otherwise insert.
        // Another txn can still claim the key between the two statements.
        await conn.ExecuteAsync(new CommandDefinition(
            """
            UPDATE A_Licence SET
                ExpiryDate = to_date(nullif(@ExpiryDate,''), 'DD/MM/YYYY'),
                LicenceKey = @LicenceKey,
                CreatedOn  = now()
            WHERE Site = @Site AND server = @Server;

            INSERT INTO A_Licence (Site, server, ExpiryDate, LicenceKey, CreatedOn)
            SELECT @Site, @Server, to_date(nullif(@ExpiryDate,''), 'DD/MM/YYYY'), @LicenceKey, now()
            WHERE NOT EXISTS (
                SELECT 1 FROM A_Licence WHERE Site = @Site AND server = @Server);
            """,
            new { item.Site, item.Server, item.ExpiryDate, item.LicenceKey }, cancellationToken: ct));
    }
}
