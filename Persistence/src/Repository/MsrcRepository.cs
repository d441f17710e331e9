using System.Runtime.ExceptionServices;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Npgsql;
using NpgsqlTypes;

namespace Persistence.Repository;

/// <summary>Reads and stores MSRC "Security Update Guide" fixed-revision data in `ref_msrc_fix`. The
/// composite PK is (document_id, cve_id, product_id); ON CONFLICT UPSERTs.</summary>
// document_id is the CVRF document id (e.g. "2026-Nov").
public sealed class MsrcRepository : IMsrcRepository
{
    private readonly PgConnectionFactory _pg;
    public MsrcRepository(PgConnectionFactory pg) { _pg = pg; }

    // Raw SQL here, consistent with the rest of this folder.

    /// <summary>Document id → the `max(document_release)` we last loaded for it, for every document this
    /// repo holds. Comparing the feed's `CurrentReleaseDate` against what's stored tells the caller a
    /// document has been re-fetched since we looked. NULL = the column is NULL.</summary>
    public async Task<IReadOnlyDictionary<string, DateTime?>> GetStoredDocumentsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand(
            "SELECT document_id::text, max(document_release) FROM ref_msrc_fix GROUP BY document_id;", conn);
        // Case-insensitive keys, matching the citext comparisons used for document ids in this
        // class.
        var result = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
            result[rd.GetString(0)] = rd.IsDBNull(1) ? null : rd.GetFieldValue<DateTime>(1).ToUniversalTime();
        return result;
    }

    /// <summary>"Replace a document" = DELETE that document's rows + re-insert the re-fetched ones in ONE
    /// transaction. `documentId` is the CVRF document id (e.g. "2026-Nov"); the dates are DocumentTracking's
    /// InitialReleaseDate / CurrentReleaseDate, and get stamped onto every row. Idempotent (ON CONFLICT UPSERT).</summary>
    public async Task<int> ReplaceDocumentAsync(string documentId, DateTime? documentReleaseUtc,
        DateTime? documentPublishedUtc, IReadOnlyCollection<MsrcFixDto> rows, CancellationToken ct = default)
    {
        // An empty list would turn the replace into a plain delete of the whole document, so it is
        // refused before any connection opens.
        if (rows.Count == 0)
            throw new ArgumentException("Refusing to replace a document with no rows.", nameof(rows));

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Deleting first means rows missing from the re-fetch are removed rather than left stale.
        // The rows inserted below carry their own DocumentId, not documentId.
        await using (var del = new NpgsqlCommand("DELETE FROM ref_msrc_fix WHERE document_id = $1;", conn, tx))
        {
            del.Parameters.Add(P(documentId));
            await del.ExecuteNonQueryAsync(ct);
        }

        var affected = 0;
        const string upsert = """
            INSERT INTO ref_msrc_fix
                (document_id, cve_id, product_id, product_name, cpe, release_line, fixed_build, fixed_revision,
                 kb, restart_required, url, supersedence, impact, severity, exploited, publicly_disclosed,
                 exploit_status, cvss_base, title, document_release, document_published, importedat)
            VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14, $15, $16, $17, $18, $19, $20, $21, now())
            ON CONFLICT (document_id, cve_id, product_id) DO UPDATE SET
                product_name = excluded.product_name, cpe = excluded.cpe, release_line = excluded.release_line,
                fixed_build = excluded.fixed_build, fixed_revision = excluded.fixed_revision, kb = excluded.kb,
                restart_required = excluded.restart_required, url = excluded.url, supersedence = excluded.supersedence,
                impact = excluded.impact, severity = excluded.severity, exploited = excluded.exploited,
                publicly_disclosed = excluded.publicly_disclosed, exploit_status = excluded.exploit_status,
                cvss_base = excluded.cvss_base, title = excluded.title, document_release = excluded.document_release,
                document_published = excluded.document_published,
                importedat = now();
            """;
        // Each batch is one round trip. 500 rows × 21 parameters = 10,500 parameters per batch.
        foreach (var chunk in rows.Chunk(500))
        {
            await using var batch = new NpgsqlBatch(conn, tx);
            foreach (var r in chunk)
            {
                var cmd = new NpgsqlBatchCommand(upsert);
                cmd.Parameters.Add(P(r.DocumentId));
                cmd.Parameters.Add(P(r.CveId));
                cmd.Parameters.Add(P(r.ProductId));
                cmd.Parameters.Add(P(r.ProductName));
                cmd.Parameters.Add(P(r.Cpe));
                cmd.Parameters.Add(P(r.ReleaseLine));
                cmd.Parameters.Add(P(r.FixedBuild));
                // Nullable columns get an explicit type so a DBNull value still binds as bigint,
                // numeric or timestamptz.
                cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Bigint, Value = (object?)r.FixedRevision ?? DBNull.Value });
                cmd.Parameters.Add(P(r.Kb));
                cmd.Parameters.AddWithValue(r.RestartRequired);
                cmd.Parameters.Add(P(r.Url));
                cmd.Parameters.Add(P(r.Supersedence));
                cmd.Parameters.Add(P(r.Impact));
                cmd.Parameters.Add(P(r.Severity));
                cmd.Parameters.AddWithValue(r.Exploited);
                cmd.Parameters.AddWithValue(r.PubliclyDisclosed);
                cmd.Parameters.Add(P(r.ExploitStatus));
                cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Numeric, Value = (object?)r.CvssBase ?? DBNull.Value });
                cmd.Parameters.Add(P(r.Title));
                cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.TimestampTz, Value = (object?)documentReleaseUtc ?? DBNull.Value });
                cmd.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.TimestampTz, Value = (object?)documentPublishedUtc ?? DBNull.Value });
                batch.BatchCommands.Add(cmd);
            }
            // Counts both inserted and conflict-updated rows, summed across every chunk.
            affected += await batch.ExecuteNonQueryAsync(ct);
        }

        // The marker is stamped inside the same transaction, so it changes only if the data
        // commits.
        await RefDataMarker.StampAsync(conn, tx, "ref_msrc_fix", ct);
        await tx.CommitAsync(ct);
        return affected;
    }

    // The same replacement as ReplaceDocumentAsync, into the same table, from ONE csv.gz package: the
    // file's own header names the columns, it is COPYed into a temp table, its row count is checked against
    // the manifest, then one DELETE + INSERT scoped to the given document ids in one transaction — other
    // documents' rows are untouched.

    /// <summary>Replace the given documents' rows from a package file. All destructive work
    /// runs after the whole file parsed cleanly: a corrupt package must not have already deleted the rows it
    /// was about to replace.</summary>
    public async Task<long> ReplaceDocumentsFromPackageAsync(string gzPath, IReadOnlyList<string> columns,
        long expectedRows, IReadOnlyCollection<string> documentIds, CancellationToken ct = default)
    {
        // With no ids, nothing would be deleted or inserted and the whole staged file would be
        // thrown away.
        if (documentIds.Count == 0)
            throw new ArgumentException("Refusing to replace no documents.", nameof(documentIds));

        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // The package may never name a column this table lacks. importedat is the one table column the
        // package must not carry — it is "when THIS database loaded the row"; refuse the producer ever naming it.
        var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        await using (var cols = new NpgsqlCommand(
            "SELECT column_name::text FROM information_schema.columns "
          + "WHERE table_schema = 'public' AND table_name = 'ref_msrc_fix';", conn))
        await using (var rd = await cols.ExecuteReaderAsync(ct))
            while (await rd.ReadAsync(ct)) live.Add(rd.GetString(0));
        // Lowercased to match information_schema names. Quoting below keeps that exact spelling.
        var incoming = columns.Select(c => c.ToLowerInvariant()).ToList();
        var unknown = incoming.Where(c => !live.Contains(c)).ToList();
        // Only names present in the live table pass, so only those reach the quoted column list
        // built from them.
        if (incoming.Count == 0 || unknown.Count > 0 || incoming.Contains("importedat"))
            throw new InvalidOperationException(incoming.Count == 0 || incoming.Contains("importedat")
                ? "the package's ref_msrc_fix column list is not one this site loads"
                : $"ref_msrc_fix is missing column(s) the package carries: {string.Join(", ", unknown)}");
        var columnList = string.Join(", ", incoming.Select(c => $"\"{c}\""));

        // Validation happens outside the transaction. Everything from here on rolls back together.
        await using var tx = await conn.BeginTransactionAsync(ct);

        // Columns the package omits take the table defaults. ON COMMIT DROP, or a rollback,
        // removes the table.
        await using (var create = new NpgsqlCommand(
            "CREATE TEMP TABLE msrc_incoming (LIKE ref_msrc_fix INCLUDING DEFAULTS) ON COMMIT DROP;", conn, tx))
            await create.ExecuteNonQueryAsync(ct);

        await using (var gz = new System.IO.Compression.GZipStream(File.OpenRead(gzPath), System.IO.Compression.CompressionMode.Decompress))
        {
            using var reader = new StreamReader(gz);
            // COPY maps fields by position in the column list, and HEADER only skips the first
            // line. The list must therefore be in the file's header order.
            await using (var writer = await conn.BeginTextImportAsync(
                $"COPY msrc_incoming ({columnList}) FROM STDIN WITH (FORMAT csv, HEADER true)", ct))
            {
                // Streams in 64K-char pieces, so the decompressed file is never held whole in
                // memory.
                var buf = new char[65536];
                int n;
                while ((n = await reader.ReadAsync(buf.AsMemory(), ct)) > 0)
                    await writer.WriteAsync(buf.AsMemory(0, n), ct);
            }
        }

        // A package whose rows don't match its manifest surfaces here, before anything deletes.
        long imported;
        // This counts every staged row, including rows for documents not in documentIds.
        await using (var count = new NpgsqlCommand("SELECT count(*) FROM msrc_incoming;", conn, tx))
            imported = (long)(await count.ExecuteScalarAsync(ct) ?? 0L);
        // Throwing here disposes the uncommitted transaction, so no existing row has been deleted
        // yet.
        if (imported != expectedRows)
            throw new InvalidOperationException($"ref_msrc_fix: the package file holds {imported} rows, its manifest says {expectedRows}");

        // Cast to citext[] so the id match is case-insensitive, like the single-document delete.
        var ids = new Npgsql.NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Text, Value = documentIds.ToArray() };
        await using (var del = new NpgsqlCommand(
            "DELETE FROM ref_msrc_fix WHERE document_id = ANY($1::citext[]);", conn, tx))
        {
            del.Parameters.Add(ids);
            await del.ExecuteNonQueryAsync(ct);
        }
        // Only the given document ids are inserted back from the staged rows.
        long inserted;
        // No ON CONFLICT here: a package with duplicate keys fails the insert and rolls back the
        // delete.
        var insert = $"INSERT INTO ref_msrc_fix ({columnList}, importedat) SELECT {columnList}, now() FROM msrc_incoming WHERE document_id = ANY($1::citext[]);";
        await using (var ins = new NpgsqlCommand(insert, conn, tx))
        {
            ins.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = NpgsqlDbType.Array | NpgsqlDbType.Text, Value = documentIds.ToArray() });
            inserted = await ins.ExecuteNonQueryAsync(ct);
        }

        await RefDataMarker.StampAsync(conn, tx, "ref_msrc_fix", ct);
        await tx.CommitAsync(ct);
        // This can be less than the row count when the package holds documents outside
        // documentIds.
        return inserted;
    }

    /// <summary>True if ref_msrc_fix has any rows.</summary>
    public async Task<bool> HasRowsAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        await using var cmd = new NpgsqlCommand("SELECT EXISTS (SELECT 1 FROM ref_msrc_fix);", conn);
        var scalar = await cmd.ExecuteScalarAsync(ct);
        // Guards against a null scalar before unboxing.
        return scalar is not null && (bool)scalar;
    }

    /// <summary>Seek-supporting indexes on ref_msrc_fix beyond the composite PK: one on
    /// (release_line, fixed_revision) for rows with a release line, and one on cve_id.</summary>
    public async Task EnsureIndexesAsync(CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);
        // IF NOT EXISTS makes this safe to run on every start. The first index is partial and
        // covers only rows with a release line.
        await using var cmd = new NpgsqlCommand("""
            CREATE INDEX IF NOT EXISTS ix_ref_msrc_fix_line_rev
                ON ref_msrc_fix (release_line, fixed_revision)
                WHERE release_line IS NOT NULL;
            CREATE INDEX IF NOT EXISTS ix_ref_msrc_fix_cve ON ref_msrc_fix (cve_id);
            """, conn);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Every text value binds as citext. Null becomes SQL NULL.
    /// </summary>
    private static NpgsqlParameter P(string? s) =>
        new() { NpgsqlDbType = NpgsqlDbType.Citext, Value = (object?)s ?? DBNull.Value };
}
