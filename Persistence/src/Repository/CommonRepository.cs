using System.Text.Json;
using System.Text.Json.Nodes;
using Application.Edit;
using Application.RepositoryInterfaces;
using Dapper;
using Npgsql;
using Persistence.Postgres;

namespace Persistence.Repository;

/// <summary>
/// The generic record editor over any table of the public schema. A table is named by its
/// reference and found in the catalogue, so only a real table's quoted name enters the SQL;
/// values always go as parameters. A column's marks (DEVONLY, READONLY, HIDDEN ...) and sync
/// exception are kept in a_tablefield, and the rows marked controlled in a_controlled.
/// </summary>
public sealed class CommonRepository : ICommonRepository
{
    private readonly PgConnectionFactory _pg;

    public CommonRepository(PgConnectionFactory pg) => _pg = pg;

    /// <summary>
    /// The form: <c>formStructure</c> (each column with its Property, and the <c>lookupOptions</c>
    /// a_lookup codes it with) and <c>recordData</c> (the row, empty for the new record "-1"). A
    /// named set shows only the columns listed for it. Null when the table or the record does not exist.
    /// </summary>
    public async Task<string?> GetEditJsonAsync(string refId, string recordId, string userId, int roleId, string? setName)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        var table = await TableAsync(conn, refId);
        if (table is null) return null;
        var columns = await ColumnsAsync(conn, table.Name);
        var key = await PrimaryKeyAsync(conn, table.Name);

        var marks = (await conn.QueryAsync<(string Column, string Property)>("""
            SELECT "column"::text, coalesce(property, '') FROM a_tablefield
            WHERE  "table" = @table::citext AND coalesce(setname, '') = @set::citext
            """, new { table = table.Name, set = setName?.Trim() ?? "" }))
            .GroupBy(m => m.Column, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Property, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(setName))
            columns = columns.Where(c => marks.ContainsKey(c.Name)).ToList();

        // A column coded in a_lookup offers its values, in order.
        var lookups = (await conn.QueryAsync<(string Column, string Value, string Label)>("""
            SELECT "column"::text, lookup::text, coalesce(label, lookup::text) FROM a_lookup
            WHERE  "table" = @table::citext AND coalesce(lookup, '') <> ''
            ORDER  BY "order", lookupid
            """, new { table = table.Name }))
            .ToLookup(l => l.Column, StringComparer.OrdinalIgnoreCase);

        var data = new JsonObject();
        if (!NewCollectionRules.IsNewRecord(recordId))
        {
            if (key is null) return null;
            var row = await conn.ExecuteScalarAsync<string?>(
                $"SELECT row_to_json(t)::text FROM {table.Quoted} t WHERE t.{PgIdent.Quote(key)}::text = @recordId LIMIT 1",
                new { recordId = recordId?.Trim() ?? "" });
            if (row is null) return null;
            data = (JsonObject)JsonNode.Parse(row)!;
        }

        var form = new JsonObject
        {
            ["table"] = table.Name,
            ["identityField"] = key ?? "",
            ["recordId"] = recordId ?? "",
            ["formStructure"] = new JsonArray(columns.Select(c =>
            {
                var column = new JsonObject
                {
                    ["Column"] = c.Name,
                    ["Type"] = c.Type,
                    ["Property"] = marks.TryGetValue(c.Name, out var p) ? p : "",
                };
                if (lookups.Contains(c.Name))
                    column["lookupOptions"] = new JsonArray(lookups[c.Name]
                        .Select(l => (JsonNode)new JsonObject { ["value"] = l.Value, ["label"] = l.Label }).ToArray());
                return (JsonNode)column;
            }).ToArray()),
            ["recordData"] = data,
        };
        return form.ToJsonString();
    }

    /// <summary>
    /// The controlled row the identity names, found by <c>_IdentityField</c> (else the table's key)
    /// and <c>_IdentityValue</c> (else that column's own value, else <c>ID</c>); null when the row
    /// carries no control mark.
    /// </summary>
    public async Task<ControlledRow?> GetControlledRowAsync(string tableRef, IReadOnlyDictionary<string, string> identity)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        var table = await TableAsync(conn, tableRef);
        if (table is null) return null;
        var columns = await ColumnsAsync(conn, table.Name);
        var field = await IdentityFieldAsync(conn, table.Name, columns, Value(identity, "_IdentityField"));
        if (field is null) return null;
        var value = Value(identity, "_IdentityValue") ?? Value(identity, field) ?? Value(identity, "ID");
        if (string.IsNullOrWhiteSpace(value)) return null;

        if (!await conn.ExecuteScalarAsync<bool>(
                "SELECT EXISTS (SELECT 1 FROM a_controlled WHERE \"table\" = @table::citext AND recordid = @value::citext)",
                new { table = table.Name, value = value.Trim() }))
            return null;

        var sync = (await conn.QueryAsync<(string Column, int Sync)>(
                "SELECT \"column\"::text, max(coalesce(syncexception, 0)) FROM a_tablefield WHERE \"table\" = @table::citext GROUP BY \"column\"",
                new { table = table.Name }))
            .ToDictionary(s => s.Column, s => s.Sync, StringComparer.OrdinalIgnoreCase);
        return new ControlledRow(field,
            columns.Select(c => new ControlledColumn(c.Name, sync.TryGetValue(c.Name, out var s) ? s : 0)).ToList());
    }

    /// <summary>Deletes the row, and its control mark; the key column is used when no field is named.</summary>
    public async Task DeleteEditRecordAsync(string tableRef, string identityField, string recordId)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        var table = await TableAsync(conn, tableRef) ?? throw new ArgumentException($"There is no table {tableRef}.");
        var field = await IdentityFieldAsync(conn, table.Name, await ColumnsAsync(conn, table.Name), identityField)
            ?? throw new ArgumentException($"The table {table.Name} has no key to delete by.");
        await using var tx = await conn.BeginTransactionAsync();
        await conn.ExecuteAsync($"DELETE FROM {table.Quoted} WHERE {PgIdent.Quote(field)}::text = @recordId", new { recordId }, tx);
        await conn.ExecuteAsync("DELETE FROM a_controlled WHERE \"table\" = @table::citext AND recordid = @recordId::citext",
            new { table = table.Name, recordId }, tx);
        await tx.CommitAsync();
    }

    /// <summary>
    /// Writes a payload: REF names the table; an UPDATE or SAVE (the default) of a row whose
    /// identity is given updates it, anything else inserts. Keys that are not columns of the table
    /// are passed over, and a blank value is stored as null in a column that is not text.
    /// </summary>
    public async Task ExecuteEditAsync(string json)
    {
        var payload = JsonSerializer.Deserialize<Dictionary<string, string>>(json)
            ?? throw new ArgumentException("Nothing to save.");
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        var tableRef = Value(payload, "REF") ?? "";
        var table = await TableAsync(conn, tableRef) ?? throw new ArgumentException($"There is no table {tableRef}.");
        var columns = await ColumnsAsync(conn, table.Name);
        var field = await IdentityFieldAsync(conn, table.Name, columns, Value(payload, "_IdentityField"));

        var operation = (Value(payload, "_Operation") ?? "UPDATE").Trim().ToUpperInvariant();
        var id = (Value(payload, "_IdentityValue") ?? (field is null ? null : Value(payload, field)) ?? Value(payload, "ID") ?? "").Trim();
        var insert = operation is not ("UPDATE" or "SAVE") || id.Length == 0 || id == "-1";

        var p = new DynamicParameters();
        var set = new List<(string Column, string Expression)>();
        foreach (var c in columns)
        {
            var value = Value(payload, c.Name);
            if (value is null) continue;
            var isKey = string.Equals(c.Name, field, StringComparison.OrdinalIgnoreCase);
            // The key is never changed, and on an insert it is taken only when a real value is given.
            if (isKey && (!insert || value.Trim().Length == 0 || value.Trim() == "-1")) continue;
            var name = "p" + set.Count;
            p.Add(name, value.Length == 0 && !c.IsText ? null : value);
            set.Add((c.Name, $"CAST(@{name}::text AS {c.Type})"));
        }

        if (insert)
        {
            var sql = set.Count == 0
                ? $"INSERT INTO {table.Quoted} DEFAULT VALUES"
                : $"INSERT INTO {table.Quoted} ({string.Join(", ", set.Select(s => PgIdent.Quote(s.Column)))}) VALUES ({string.Join(", ", set.Select(s => s.Expression))})";
            await conn.ExecuteAsync(sql, p);
        }
        else if (set.Count > 0 && field is not null)
        {
            p.Add("id", id);
            await conn.ExecuteAsync(
                $"UPDATE {table.Quoted} SET {string.Join(", ", set.Select(s => PgIdent.Quote(s.Column) + " = " + s.Expression))} WHERE {PgIdent.Quote(field)}::text = @id",
                p);
        }
    }

    /// <summary>Sets or clears the control mark of a row; the number of marks changed.</summary>
    public async Task<int> MakeControlledItemAsync(string tableRef, string recordId, bool controlled)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        var table = await TableAsync(conn, tableRef) ?? throw new ArgumentException($"There is no table {tableRef}.");
        return await conn.ExecuteAsync(controlled
                ? "INSERT INTO a_controlled (\"table\", recordid) VALUES (@table, @recordId) ON CONFLICT DO NOTHING"
                : "DELETE FROM a_controlled WHERE \"table\" = @table::citext AND recordid = @recordId::citext",
            new { table = table.Name, recordId = recordId.Trim() });
    }

    /// <summary>Marks every row of the table controlled, by its key.</summary>
    public async Task MakeControlledTableItemsAsync(string tableRef)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        var table = await TableAsync(conn, tableRef) ?? throw new ArgumentException($"There is no table {tableRef}.");
        var key = await PrimaryKeyAsync(conn, table.Name) ?? throw new ArgumentException($"The table {table.Name} has no key.");
        await conn.ExecuteAsync(
            $"INSERT INTO a_controlled (\"table\", recordid) SELECT @table, t.{PgIdent.Quote(key)}::text FROM {table.Quoted} t ON CONFLICT DO NOTHING",
            new { table = table.Name });
    }

    public async Task<IEnumerable<string>> GetDevOnlyColumnsAsync(string tableRef)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync();
        return (await conn.QueryAsync<string>(
            "SELECT DISTINCT \"column\"::text FROM a_tablefield WHERE \"table\" = @tableRef::citext AND property ILIKE '%' || @mark || '%'",
            new { tableRef = tableRef?.Trim() ?? "", mark = DevOnlyFields.DevOnly })).ToList();
    }

    private sealed record Table(string Name, string Quoted);

    private sealed record Column(string Name, string Type, bool IsText);

    /// <summary>The table of the public schema the reference names, matched without case; null when none.</summary>
    private static async Task<Table?> TableAsync(NpgsqlConnection conn, string? tableRef)
    {
        if (string.IsNullOrWhiteSpace(tableRef)) return null;
        return await conn.QueryFirstOrDefaultAsync<Table>("""
            SELECT c.relname::text AS "Name", quote_ident(c.relname) AS "Quoted"
            FROM   pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE  n.nspname = 'public' AND c.relkind IN ('r', 'p') AND lower(c.relname) = lower(@tableRef)
            ORDER  BY c.relname LIMIT 1
            """, new { tableRef = tableRef.Trim() });
    }

    private static async Task<List<Column>> ColumnsAsync(NpgsqlConnection conn, string table)
        => (await conn.QueryAsync<Column>("""
            SELECT a.attname::text AS "Name", format_type(a.atttypid, a.atttypmod) AS "Type",
                   format_type(a.atttypid, NULL) IN ('text', 'citext', 'character varying', 'character') AS "IsText"
            FROM   pg_attribute a
            WHERE  a.attrelid = ('public.' || quote_ident(@table))::regclass AND a.attnum > 0 AND NOT a.attisdropped
            ORDER  BY a.attnum
            """, new { table })).ToList();

    /// <summary>The first column of the table's primary key; null when it has none.</summary>
    private static Task<string?> PrimaryKeyAsync(NpgsqlConnection conn, string table)
        => conn.ExecuteScalarAsync<string?>("""
            SELECT a.attname::text
            FROM   pg_index i JOIN pg_attribute a ON a.attrelid = i.indrelid AND a.attnum = i.indkey[0]
            WHERE  i.indrelid = ('public.' || quote_ident(@table))::regclass AND i.indisprimary
            """, new { table });

    /// <summary>The named column when the table has it, else the table's key.</summary>
    private static async Task<string?> IdentityFieldAsync(NpgsqlConnection conn, string table, List<Column> columns, string? named)
        => columns.FirstOrDefault(c => string.Equals(c.Name, named?.Trim(), StringComparison.OrdinalIgnoreCase))?.Name
           ?? await PrimaryKeyAsync(conn, table);

    /// <summary>A value by key, found without case.</summary>
    private static string? Value(IReadOnlyDictionary<string, string> payload, string key)
        => payload.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>A catalogue name, quoted for SQL.</summary>
}
