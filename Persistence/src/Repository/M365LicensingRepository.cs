/*
 * Reloads the licensing-name table from the supplied rows in one transaction and carries product
 * pricing over to any renamed SKUs. Rows are bulk-copied into a temporary staging table after the
 * old guid-to-name pairs are snapshotted. The live table is then cleared, refilled with trimmed
 * rows, given alias rows and curated renames, and has its id2 sequence reset. Renames found by
 * comparing against the snapshot seed new o365_products rows, and counts are gathered before the
 * marker is stamped and the transaction is committed. Both temp tables are ON COMMIT DROP, so
 * every step must share this connection and transaction.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Npgsql;
using NpgsqlTypes;

namespace Persistence.Repository;

/// <summary>
/// The licensing-name table (a_o365servicesfrendlynames): reload it, then carry the
/// product price, units and hide flag to any SKU renamed since the last load.
/// </summary>
public sealed class M365LicensingRepository : IM365LicensingRepository
{
    private readonly PgConnectionFactory _pg;

    public M365LicensingRepository(PgConnectionFactory pg) => _pg = pg;

    public async Task<M365LicensingRefreshSummary> ReplaceLicensingNamesAsync(
        IReadOnlyCollection<M365LicensingRow> rows, CancellationToken ct = default)
    {
        // Rejects small inputs before any connection is opened, so an empty or truncated download
        // cannot empty the table.
        if (rows.Count < 2000)
            throw new ArgumentException(
                $"Refusing to replace the licensing names with {rows.Count} rows (2,000 or more expected).", nameof(rows));

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // Nothing is visible to other sessions until CommitAsync; an exception before then
        // disposes the transaction uncommitted, which rolls it back.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // _lic_old must be captured before the DELETE below, because the rename detection compares
        // against it.
        await Exec(conn, tx, """
CREATE TEMP TABLE _lic_stage (
    product_display_name text, string_id text, guid text, service_plan_name text,
    service_plan_id text, service_plans_included_friendly_names text) ON COMMIT DROP;
CREATE TEMP TABLE _lic_old ON COMMIT DROP AS
    SELECT DISTINCT guid::text AS guid, product_display_name::text AS name
    FROM a_o365servicesfrendlynames WHERE guid IS NOT NULL;
""", ct);

        // Binary COPY takes values positionally, so each row must write exactly six values in the
        // column-list order.
        await using (var importer = await conn.BeginBinaryImportAsync(
            "COPY _lic_stage (product_display_name, string_id, guid, service_plan_name, service_plan_id, service_plans_included_friendly_names) FROM STDIN (FORMAT BINARY)", ct))
        {
            foreach (var r in rows)
            {
                await importer.StartRowAsync(ct);
                await Text(importer, r.ProductDisplayName, ct);
                await Text(importer, r.StringId, ct);
                await Text(importer, r.Guid, ct);
                await Text(importer, r.ServicePlanName, ct);
                await Text(importer, r.ServicePlanId, ct);
                await Text(importer, r.ServicePlansIncludedFriendlyNames, ct);
            }
            await importer.CompleteAsync(ct);
        }

        // Rows with a null or blank guid are dropped. The alias insert adds a second copy of each
        // matched row under the alias name (citext match, so case-insensitive). setval moves the
        // sequence to MAX(id2), or 1 when the table is empty, so later serial inserts do not
        // collide.
        await Exec(conn, tx, """
DELETE FROM a_o365servicesfrendlynames;

INSERT INTO a_o365servicesfrendlynames
    (product_display_name, string_id, guid, service_plan_name,
     service_plan_id, service_plans_included_friendly_names)
SELECT btrim(product_display_name), btrim(string_id), btrim(guid),
       btrim(service_plan_name), btrim(service_plan_id),
       btrim(service_plans_included_friendly_names)
FROM _lic_stage
WHERE guid IS NOT NULL AND btrim(guid) <> '';

INSERT INTO a_o365servicesfrendlynames
    (product_display_name, string_id, guid, service_plan_name,
     service_plan_id, service_plans_included_friendly_names)
SELECT a.alias, f.string_id, f.guid, f.service_plan_name,
       f.service_plan_id, f.service_plans_included_friendly_names
FROM (VALUES
    ('Microsoft Teams Audio Conferencing with dial-out to USA/CAN',
     'Microsoft Teams Audio Conferencing includes dial-out to USA/CAN only')
) AS a(csv_name, alias)
JOIN a_o365servicesfrendlynames f ON f.product_display_name = a.csv_name::citext;

-- Curated renames: Microsoft's CSV lags the admin center's rebrands, and a tenant
-- export carries the new name. A RENAME of the CSV rows, never extra rows: the
-- shred resolves one name per guid with row_number() OVER (PARTITION BY guid),
-- so a second name would tie (cv-m365-projectpremium-rename-2026-09-06.sql, the
-- fix this keeps; a plain reload would undo it). Kept identical to the .sql's list.
UPDATE a_o365servicesfrendlynames f
   SET product_display_name = r.admin_name
  FROM (VALUES ('PROJECTPREMIUM', 'Planner and Project Plan 5')) AS r(string_id, admin_name)
 WHERE f.string_id = r.string_id::citext
   AND f.product_display_name IS DISTINCT FROM r.admin_name::citext;

SELECT setval(pg_get_serial_sequence('a_o365servicesfrendlynames', 'id2'),
              GREATEST((SELECT COALESCE(MAX(id2), 0) FROM a_o365servicesfrendlynames), 1));
""", ct);

        int carried;
        // A rename is an old guid whose old name no longer appears for that guid. For each new
        // name, src takes one old product, preferring a non-empty price and then the
        // alphabetically first old name, and skips names already in o365_products. Ids are the
        // largest all-digit id plus a row number: with max 41 and two new names, the ids are "42"
        // and "43".
        await using (var cmd = new NpgsqlCommand("""
WITH new AS (
    SELECT DISTINCT guid::text AS guid, product_display_name::text AS name
    FROM a_o365servicesfrendlynames WHERE guid IS NOT NULL),
renamed AS (
    SELECT DISTINCT o.name AS old_name, n.name AS new_name
    FROM _lic_old o JOIN new n ON n.guid = o.guid AND n.name <> o.name
    WHERE NOT EXISTS (SELECT 1 FROM new n2 WHERE n2.guid = o.guid AND n2.name = o.name)),
src AS (
    SELECT DISTINCT ON (r.new_name) r.new_name, p.price, p.units, p.hide
    FROM renamed r JOIN o365_products p ON p.product = r.old_name::citext
    WHERE NOT EXISTS (SELECT 1 FROM o365_products q WHERE q.product = r.new_name::citext)
    ORDER BY r.new_name, (nullif(p.price::text, '') IS NULL), r.old_name)
INSERT INTO o365_products (id, product, price, units, hide)
SELECT ((SELECT COALESCE(MAX(CASE WHEN id::text ~ '^[0-9]+$' THEN id::text::int END), 0) FROM o365_products)
        + row_number() OVER (ORDER BY s.new_name))::text,
       s.new_name, s.price, s.units, s.hide
FROM src s;
""", conn, tx))
        {
            // Number of o365_products rows inserted, reported as the carried count.
            carried = await cmd.ExecuteNonQueryAsync(ct);
        }

        int stored, skus, products;
        await using (var cmd = new NpgsqlCommand(
            "SELECT count(*)::int, count(DISTINCT guid)::int, count(DISTINCT product_display_name)::int FROM a_o365servicesfrendlynames;",
            conn, tx))
        {
            await using var rd = await cmd.ExecuteReaderAsync(ct);
            // An aggregate without GROUP BY always returns one row, so the read result is not
            // checked.
            await rd.ReadAsync(ct);
            stored = rd.GetInt32(0);
            skus = rd.GetInt32(1);
            products = rd.GetInt32(2);
        }

        // Stamped inside the transaction so the marker commits or rolls back together with the
        // data.
        await RefDataMarker.StampAsync(conn, tx, "o365_products", ct);
        await tx.CommitAsync(ct);
        return new M365LicensingRefreshSummary(stored, skus, products, carried);
    }

    private static async Task Exec(NpgsqlConnection conn, NpgsqlTransaction tx, string sql, CancellationToken ct)
    {
        await using var cmd = new NpgsqlCommand(sql, conn, tx);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Null becomes SQL NULL rather than an empty string, so the stage's guid IS NOT NULL filter
    /// excludes it.
    /// </summary>
    private static Task Text(NpgsqlBinaryImporter importer, string? value, CancellationToken ct)
        => value is null ? importer.WriteNullAsync(ct) : importer.WriteAsync(value, NpgsqlDbType.Text, ct);
}
