/*
 * Drives the file-import API as two seeded users, Admin granted 5 and Editor granted 4.
 * FilesFixture creates them once per class and registers a TMP_Stock pipe whose one event writes
 * the staged row count into files_pipelog. Tests build uploads in memory, as CSV bytes or a
 * generated one-sheet .xlsx, and post them as multipart forms through Form. Json checks the status
 * and parses the reply, and RunAsync polls import runs until they stop running. Most tests create
 * their own tables, pipes and file stems with a random suffix, then check the HTTP result against
 * database rows or the archive folder.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Application.RepositoryInterfaces;
using Microsoft.Extensions.DependencyInjection;
using Persistence.Repository;
using Tests.Support;

namespace Tests;

/// <summary>The web API with an admin and an editor, and the TMP_Stock target whose pipe counts the staged rows.</summary>
public sealed class FilesFixture : IAsyncLifetime
{
    public const string Admin = "files-admin", Editor = "files-editor";
    public ApiHost Api { get; } = new();

    public async Task InitializeAsync()
    {
        // Admin is granted 5 and Editor 4. The tests expect only Admin to reach delete,
        // saved-filter clearing and tables outside the editor set.
        await Db.GrantAsync(Admin, 5);
        await Db.GrantAsync(Editor, 4);
        // files_pipelog is created once and kept between runs. Its clock_timestamp default gives
        // each insert its own time, even inside one transaction, so ORDER BY at DESC finds the
        // newest count. Earlier TMP_Stock pipes are deleted so exactly one remains.
        await Db.ExecAsync("""
            CREATE TABLE IF NOT EXISTS files_pipelog (n int, at timestamp DEFAULT clock_timestamp());
            DELETE FROM a_pipe WHERE sourcetable = 'TMP_Stock';
            """);
        // The target label is empty. The event counts the rows in tmp_stock at the moment the pipe
        // runs it.
        await FilesTests.PipeAsync("TMP_Stock", "serialnumber,status,scanneddate", "",
            "INSERT INTO files_pipelog (n) SELECT count(*) FROM tmp_stock");
    }

    public Task DisposeAsync() { Api.Dispose(); return Task.CompletedTask; }
}

public class FilesTests(FilesFixture f) : IClassFixture<FilesFixture>
{
    /// <summary>
    /// Takes the first eight hex digits of a fresh GUID, such as 3f9a0c1e, to keep table and file
    /// names unique across runs.
    /// </summary>
    private static string Sfx() => Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Two data rows under headers that differ from the TMP_Stock column names, so a mapping is
    /// needed to load them.
    /// </summary>
    private static readonly byte[] StockCsv = Encoding.UTF8.GetBytes("Serial Number,Stock Status\nSN-1,Ready\nSN-2,Broken\n");
    /// <summary>
    /// Maps both CSV headers onto TMP_Stock columns and leaves scanneddate unmapped.
    /// </summary>
    private const string StockMap = """[{"header":"Serial Number","column":"serialnumber"},{"header":"Stock Status","column":"status"}]""";

    /// <summary>An a_pipe load target, with one event step running <paramref name="eventSql"/> when given.</summary>
    internal static async Task PipeAsync(string table, string cols, string targetLabel, string? eventSql = null)
    {
        // The pipe insert always runs, but the event insert runs only when @s is not null. The
        // step is a cross join of p and e, so with no event SQL, e is empty and no step row is
        // written. The ::text casts let PostgreSQL type @s even when it is sent as DBNull.
        await Db.ExecAsync("""
            WITH p AS (INSERT INTO a_pipe (name, pipetype, active, sourcetable, uploadcolumns, targetlabel)
                       VALUES (@t, 'Upload', true, @t, @c, @l) RETURNING pipeid),
                 e AS (INSERT INTO sys_event (eventtype, active, description, sql)
                       SELECT 'Upload', true, 'count ' || @t, @s::text WHERE @s::text IS NOT NULL RETURNING eventid)
            INSERT INTO a_pipestep (pipeid, position, targettype, targetid) SELECT p.pipeid, 1, 'E', e.eventid FROM p, e
            """, ("t", table), ("c", cols), ("l", targetLabel), ("s", (object?)eventSql ?? DBNull.Value));
    }

    private static MultipartFormDataContent Form(byte[] file, string name, params (string Key, string Value)[] fields)
    {
        // The file goes in a part named file, carrying the given name, whose extension the server
        // sees. Extra fields follow as plain string parts.
        var form = new MultipartFormDataContent { { new ByteArrayContent(file), "file", name } };
        foreach (var (k, v) in fields) form.Add(new StringContent(v), k);
        return form;
    }

    private static async Task<JsonNode> Json(HttpResponseMessage res, HttpStatusCode expect = HttpStatusCode.OK)
    {
        var body = await res.Content.ReadAsStringAsync();
        // Passing the body as the assertion message shows the server's error text whenever the
        // status is not the expected one.
        Assert.True(res.StatusCode == expect, $"{res.StatusCode}: {body}");
        return JsonNode.Parse(body)!;
    }

    /// <summary>A one-sheet .xlsx of inline-string cells.</summary>
    private static byte[] Xlsx(params string[][] rows)
    {
        // leaveOpen is true so ms stays readable after the using block disposes the archive.
        // Disposing is what writes the zip's central directory, so ToArray has to come after that
        // block.
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // Each entry is written and closed before the next is created, because ZipArchive in
            // create mode allows only one open entry at a time.
            void Put(string path, string xml) { using var w = new StreamWriter(zip.CreateEntry(path).Open()); w.Write(xml); }
            const string pkg = "http://schemas.openxmlformats.org/package/2006/", off = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            Put("[Content_Types].xml", $"""<Types xmlns="{pkg}content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/xl/workbook.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"/><Override PartName="/xl/worksheets/sheet1.xml" ContentType="application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml"/></Types>""");
            Put("_rels/.rels", $"""<Relationships xmlns="{pkg}relationships"><Relationship Id="r1" Type="{off}/officeDocument" Target="xl/workbook.xml"/></Relationships>""");
            Put("xl/workbook.xml", $"""<workbook xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main" xmlns:r="{off}"><sheets><sheet name="S" sheetId="1" r:id="r1"/></sheets></workbook>""");
            Put("xl/_rels/workbook.xml.rels", $"""<Relationships xmlns="{pkg}relationships"><Relationship Id="r1" Type="{off}/worksheet" Target="worksheets/sheet1.xml"/></Relationships>""");
            // Row i becomes <row r="i+1"> and cell j gets the letter A+j, so [["a","b"]] yields A1
            // and B1. This holds only up to 26 columns. Cell text is inserted as is, so it must
            // not contain XML markup characters.
            var data = string.Concat(rows.Select((r, i) => $"<row r=\"{i + 1}\">" + string.Concat(r.Select((c, j) =>
                $"<c r=\"{(char)('A' + j)}{i + 1}\" t=\"inlineStr\"><is><t>{c}</t></is></c>")) + "</row>"));
            Put("xl/worksheets/sheet1.xml", $"""<worksheet xmlns="http://schemas.openxmlformats.org/spreadsheetml/2006/main"><sheetData>{data}</sheetData></worksheet>""");
        }
        return ms.ToArray();
    }

    /// <summary>The import run, polled until it ends.</summary>
    private static async Task<JsonNode> RunAsync(HttpClient http, string runId)
    {
        var run = await Json(await http.GetAsync($"/files/import-runs/{runId}"));
        // Polls every 100 ms for at most 300 tries, about 30 seconds. It returns the last status
        // seen, so a run that is still running fails the caller's status check.
        for (var i = 0; i < 300 && (string)run["status"]! == "running"; i++)
        {
            await Task.Delay(100);
            run = await Json(await http.GetAsync($"/files/import-runs/{runId}"));
        }
        return run;
    }

    /// <summary>Loads a raw CSV as the admin, puts its original in the archive folder and returns its FileStore id.</summary>
    private async Task<(int Id, string Stem)> IngestArchivedAsync(byte[] csv)
    {
        // Raw ingest names the table after the file, and the tests later expect tmp_ plus this
        // stem, so the stem must be unique.
        var stem = "files_raw_" + Sfx();
        await Json(await f.Api.As(FilesFixture.Admin).PostAsync("/files/ingest", Form(csv, stem + ".csv")));
        // The archive folder comes from the UploadCompletePath global property. The test copies
        // the original there itself so that history and download can find it.
        var archive = (await Db.ScalarAsync<string>("SELECT fnglobalproperty('UploadCompletePath')"))!;
        Directory.CreateDirectory(archive);
        await File.WriteAllBytesAsync(Path.Combine(archive, stem + ".csv"), csv);
        // The newest filestore row for the stem is taken as this load's id. Filenames are stored
        // without the extension.
        return ((await Db.ScalarAsync<int?>("SELECT max(id) FROM filestore WHERE filename = @f", ("f", stem)))!.Value, stem);
    }

    [Fact]
    public async Task Targets_offer_an_editor_only_the_editor_tables()
    {
        // A fresh pipe target not in the editor set. It must appear in the admin's list only,
        // while TMP_Stock appears in both lists.
        var table = "TMP_FilesOnly_" + Sfx();
        await PipeAsync(table, "a,b", "");
        var admin = (await Json(await f.Api.As(FilesFixture.Admin).GetAsync("/files/targets"))).AsArray();
        var editor = (await Json(await f.Api.As(FilesFixture.Editor).GetAsync("/files/targets"))).AsArray();
        Assert.Contains(admin, t => (string)t!["sourceTable"]! == table);
        Assert.DoesNotContain(editor, t => (string)t!["sourceTable"]! == table);
        Assert.Contains(editor, t => (string)t!["sourceTable"]! == "TMP_Stock");
    }

    [Fact]
    public async Task Parse_reads_an_xlsx_and_suggests_the_mapping()
    {
        // The header row does not count, so the two data rows give a totalRows of 2, and
        // sampleRows[1] starts with SN-2.
        var xlsx = Xlsx(["Serial Number", "Stock Status"], ["SN-1", "Ready"], ["SN-2", "Broken"]);
        var res = await Json(await f.Api.As(FilesFixture.Editor).PostAsync("/files/parse", Form(xlsx, "stock.xlsx", ("sourceTable", "TMP_Stock"))));
        Assert.Equal(2, (int)res["totalRows"]!);
        Assert.Equal("SN-2", (string)res["sampleRows"]![1]![0]!);
        Assert.Contains(res["headerMappings"]!.AsArray(), m => (string)m!["header"]! == "Serial Number" && (string)m["column"]! == "serialnumber");
        // serialnumber is expected as the first required field, which matches the ingest refusal
        // when nothing maps to it.
        Assert.Equal("serialnumber", (string)res["requiredFields"]![0]![0]!);
    }

    [Fact]
    public async Task Check_values_reports_values_off_the_approved_list()
    {
        var s = Sfx();
        // The approved values Ready and Broken exist only as the table that the target's status
        // column references.
        await Db.ExecAsync($"""
            CREATE TABLE files_status_{s} (status text PRIMARY KEY); INSERT INTO files_status_{s} VALUES ('Ready'), ('Broken');
            CREATE TABLE files_stock_{s} (serialnumber text, status text REFERENCES files_status_{s});
            """);
        await PipeAsync("TMP_FilesChk_" + s, "serialnumber,status", "files_stock_" + s);
        // broken differs from Broken only in case, and Lost is not listed, so both are reported
        // while Ready is not.
        var csv = Encoding.UTF8.GetBytes("Serial Number,Stock Status\nSN-1,Ready\nSN-2,broken\nSN-3,Lost\n");
        var res = await Json(await f.Api.As(FilesFixture.Admin).PostAsync("/files/check-values",
            Form(csv, "chk.csv", ("sourceTable", "TMP_FilesChk_" + s), ("mappings", StockMap))));
        var values = res["columns"]![0]!["values"]!.AsArray();
        Assert.True((bool)res["enabled"]!);
        // Ordinal order puts uppercase L before lowercase b, which makes the expected sequence
        // stable.
        Assert.Equal(new[] { "Lost", "broken" }, values.Select(v => (string)v!["value"]!).Order(StringComparer.Ordinal));
        // The value that differs only by case is expected to get its listed spelling as the
        // suggestion.
        Assert.Equal("Broken", (string?)values.Single(v => (string)v!["value"]! == "broken")!["suggestion"]);
    }

    [Fact]
    public async Task Filter_values_count_each_column()
    {
        // Two of the three owners share the x.org domain, so that domain's count is 2.
        var csv = Encoding.UTF8.GetBytes("Serial Number,Owner\nSN-1,a@x.org\nSN-2,b@x.org\nSN-3,c@y.org\n");
        var res = await Json(await f.Api.As(FilesFixture.Editor).PostAsync("/files/filter-values", Form(csv, "f.csv", ("sourceTable", "TMP_Stock"))));
        Assert.Equal(3, (int)res["totalRows"]!);
        var owner = res["columns"]!.AsArray().Single(c => (string)c!["header"]! == "Owner")!;
        Assert.Equal(2, (int)owner["domains"]!.AsArray().Single(d => (string)d!["value"]! == "x.org")!["count"]!);
    }

    [Fact]
    public async Task Clear_saved_filter_removes_the_saved_filter_once()
    {
        var table = "TMP_FilesFlt_" + Sfx();
        // Saved filters live in systemglobalproperties under ImportFilter- plus the lower-cased
        // table name.
        await Db.ExecAsync("INSERT INTO systemglobalproperties (propertyname, propertyvalue) VALUES (@p, '{}')", ("p", "ImportFilter-" + table.ToLowerInvariant()));
        var admin = f.Api.As(FilesFixture.Admin);
        // The first delete reports cleared true and the second reports false because the row is
        // gone. The editor is refused either way.
        Assert.True((bool)(await Json(await admin.DeleteAsync($"/files/saved-filter?sourceTable={table}")))["cleared"]!);
        Assert.False((bool)(await Json(await admin.DeleteAsync($"/files/saved-filter?sourceTable={table}")))["cleared"]!);
        Assert.Equal(HttpStatusCode.Forbidden, (await f.Api.As(FilesFixture.Editor).DeleteAsync($"/files/saved-filter?sourceTable={table}")).StatusCode);
    }

    [Fact]
    public async Task Ingest_mapped_stages_the_rows_then_runs_the_pipe_to_completion()
    {
        // The client run id is what lets RunAsync look up the run this upload started.
        var runId = "files-" + Sfx();
        var editor = f.Api.As(FilesFixture.Editor);
        var res = await Json(await editor.PostAsync("/files/ingest-mapped", Form(StockCsv, "stock.csv",
            ("sourceTable", "TMP_Stock"), ("mappings", StockMap), ("clientRunId", runId))));
        // rowsLoaded counts the two CSV data rows. The pipe's outcome is read afterwards from the
        // polled run.
        Assert.Equal(2, (int)res["rowsLoaded"]!);
        Assert.True((bool)res["eventFired"]!);

        var run = await RunAsync(editor, runId);
        Assert.Equal("succeeded", (string)run["status"]!);
        Assert.Equal("succeeded", (string)run["steps"]![0]!["status"]!);
        // The step label is the event description PipeAsync wrote, which is "count " plus the
        // table name.
        Assert.Equal("count TMP_Stock", (string)run["steps"]![0]!["label"]!);
        Assert.Single(run["pipeRunIds"]!.AsArray());
        // The fixture's event logged the staged count, so the newest log row must read 2.
        Assert.Equal(2, await Db.ScalarAsync<int>("SELECT n FROM files_pipelog ORDER BY at DESC LIMIT 1"));
    }

    [Theory]
    [InlineData("TMP_Stock", """[{"header":"Stock Status","column":"status"}]""", "Map a column to serialnumber")]
    [InlineData("TMP_Stock", """[{"header":"Serial Number","column":"nosuch"}]""", "Unknown target column 'nosuch'")]
    [InlineData("TMP_FilesNone", StockMap, "has no known destination")]
    public async Task Ingest_mapped_refuses_a_load_that_cannot_be_made(string table, string map, string error)
    {
        // Three refusals: no column mapped to serialnumber, a mapping to a column TMP_Stock lacks,
        // and a table no test gives a pipe. Each must be a 400 with the message in errors[0].
        var res = await Json(await f.Api.As(FilesFixture.Admin).PostAsync("/files/ingest-mapped",
            Form(StockCsv, "stock.csv", ("sourceTable", table), ("mappings", map))), HttpStatusCode.BadRequest);
        Assert.Contains(error, (string)res["errors"]![0]!);
    }

    [Fact]
    public async Task Ingest_loads_a_raw_csv_and_fires_the_tables_pipe()
    {
        // The pipe's source table is TMP_ plus the stem, the name raw ingest gives the file's
        // table.
        var stem = "files_ev_" + Sfx();
        // No upload columns are set. The single event upper-cases column b after the load.
        await PipeAsync("TMP_" + stem, "", "", $"UPDATE tmp_{stem} SET b = upper(b)");
        var res = await Json(await f.Api.As(FilesFixture.Admin).PostAsync("/files/ingest",
            Form(Encoding.UTF8.GetBytes("A,B\n1,x\n2,y\n"), stem + ".csv")));
        Assert.Equal(2, (int)res["rowsLoaded"]!);
        Assert.True((bool)res["eventFired"]! && !(bool)res["eventFailed"]!);
        // Joined in importid order, XY shows the event ran over both loaded rows.
        Assert.Equal("XY", await Db.ScalarAsync<string>($"SELECT string_agg(b, '' ORDER BY importid) FROM tmp_{stem}"));

        // Raw ingest accepts only .csv and .txt, so the same stem sent as .xlsx is refused with
        // 400.
        var xlsx = await f.Api.As(FilesFixture.Admin).PostAsync("/files/ingest", Form(Xlsx(["A"], ["1"]), stem + ".xlsx"));
        Assert.Contains("Only .csv/.txt", (string)(await Json(xlsx, HttpStatusCode.BadRequest))["errors"]![0]!);
    }

    [Fact]
    public async Task A_failed_event_stops_the_pipe_after_the_collections_active_events_ran_in_order()
    {
        var stem = "files_fail_" + Sfx();
        // A random collection id that leaves room for c+2 below int.MaxValue and keeps these
        // events apart from other rows.
        var c = Random.Shared.Next(1_000_000, int.MaxValue - 3);
        // The pipe's first step is this event, which appends 1 to b.
        await PipeAsync("TMP_" + stem, "a,b", "", $"UPDATE tmp_{stem} SET b = b || '1'");
        // Collection c holds an active order-2 event appending 3, an inactive 1/0 event, and an
        // active order-1 event appending 2. Collection c+1 selects a missing column, and c+2 would
        // overwrite b. Steps 2, 3 and 4 point at c, c+1 and c+2, since targetid is c + pos - 2.
        await Db.ExecAsync($"""
            INSERT INTO sys_event (collectionid, eventtype, active, "order", sql) VALUES
                (@c, 'Upload', true, 2, 'UPDATE tmp_{stem} SET b = b || ''3'''), (@c, 'Upload', false, 0, 'SELECT 1/0'),
                (@c, 'Upload', true, 1, 'UPDATE tmp_{stem} SET b = b || ''2'''), (@c + 1, 'Upload', true, 0, 'SELECT nosuch FROM tmp_{stem}'),
                (@c + 2, 'Upload', true, 0, 'UPDATE tmp_{stem} SET b = ''never''');
            INSERT INTO a_pipestep (pipeid, position, targettype, targetid)
            SELECT pipeid, s.pos, 'C', @c + s.pos - 2 FROM a_pipe, (VALUES (2), (3), (4)) s(pos) WHERE sourcetable = @t;
            """, ("t", "TMP_" + stem), ("c", c));
        var admin = f.Api.As(FilesFixture.Admin);
        await Json(await admin.PostAsync("/files/ingest-mapped", Form(Encoding.UTF8.GetBytes("A,B\n1,x\n"), stem + ".csv",
            ("sourceTable", "TMP_" + stem), ("mappings", """[{"header":"A","column":"a"},{"header":"B","column":"b"}]"""), ("clientRunId", stem))));
        var run = await RunAsync(admin, stem);
        // x123 shows step 1 ran, then collection c ran order 1 before order 2 and skipped its
        // inactive event. c+2 never ran after c+1 failed.
        Assert.Equal("failed", (string)run["status"]!);
        Assert.Contains(run["steps"]!.AsArray(), s => (string)s!["status"]! == "failed" && ((string)s["error"]!).Contains("nosuch"));
        Assert.Equal("x123", await Db.ScalarAsync<string>($"SELECT b FROM tmp_{stem}"));
        // Expects exactly one failed log row for c+1, written under the admin's name in upper
        // case.
        Assert.Equal(1, await Db.ScalarAsync<int>("SELECT count(*)::int FROM sys_eventlog l JOIN sys_event e USING (eventid) WHERE e.collectionid = @c1 AND NOT l.success AND l.author = @u",
            ("c1", c + 1), ("u", FilesFixture.Admin.ToUpperInvariant())));
    }

    [Fact]
    public async Task History_lists_the_newest_load_of_each_file_with_its_archived_original()
    {
        // History keeps the newest load of each file name, so its id must equal the max id from
        // IngestArchivedAsync.
        var (id, stem) = await IngestArchivedAsync(StockCsv);
        var list = (await Json(await f.Api.As(FilesFixture.Admin).GetAsync("/files"))).AsArray();
        var row = list.Single(r => (string)r!["fileName"]! == stem)!;
        Assert.Equal(id, (int)row["id"]!);
        // Both flags are true because the ingest created the table and the helper copied the
        // original into the archive.
        Assert.True((bool)row["tableExists"]! && (bool)row["fileExists"]!);
    }

    [Fact]
    public async Task History_finds_the_table_of_a_file_named_in_accented_letters()
    {
        // An accented stem checks that history still finds the table the ingest created for that
        // name.
        var stem = "Élèves_" + Sfx();
        await Json(await f.Api.As(FilesFixture.Admin).PostAsync("/files/ingest", Form(StockCsv, stem + ".csv")));
        var list = (await Json(await f.Api.As(FilesFixture.Admin).GetAsync("/files"))).AsArray();
        Assert.True((bool)list.Single(r => (string)r!["fileName"]! == stem)!["tableExists"]!);
    }

    [Fact]
    public async Task Errors_list_both_logs_newest_first()
    {
        var s = Sfx();
        // The upload row is a minute old and the harvest row a day ahead, so harvest sorts first
        // among this test's rows. take=1000 reaches past rows from other tests.
        await Db.ExecAsync("""
            INSERT INTO upl_errorlog VALUES (@a, now() - interval '1 minute', 'files-test');
            INSERT INTO ad_errorlog VALUES (@b, now() + interval '1 day', 'files-test');
            """, ("a", "upload " + s), ("b", "harvest " + s));
        var list = (await Json(await f.Api.As(FilesFixture.Admin).GetAsync("/files/errors?take=1000"))).AsArray();
        var mine = list.Where(e => ((string)e!["errorMsg"]!).EndsWith(s)).Select(e => (string)e!["source"]!).ToList();
        // Rows from ad_errorlog report Harvest and rows from upl_errorlog report Upload.
        Assert.Equal(new[] { "Harvest", "Upload" }, mine);
    }

    [Fact]
    public async Task Reprocess_reloads_the_archived_original_into_its_known_table_and_runs_the_pipe()
    {
        var stem = "files_re_" + Sfx();
        var archive = (await Db.ScalarAsync<string>("SELECT fnglobalproperty('UploadCompletePath')"))!;
        Directory.CreateDirectory(archive);
        // The archived original has one row more than StockCsv, so a count of 3 shows the archive
        // file was the one read.
        await File.WriteAllBytesAsync(Path.Combine(archive, stem + ".csv"), [.. StockCsv, .. "SN-3,Ready\n"u8.ToArray()]);
        // The filestore row is inserted directly with tablename TMP_Stock, so reprocess has to
        // load into that known table.
        var id = await Db.ScalarAsync<int>("INSERT INTO filestore (filename, tablename) VALUES (@f, 'TMP_Stock') RETURNING id", ("f", stem));
        var res = await Json(await f.Api.As(FilesFixture.Admin).PostAsync($"/files/{id}/reprocess", null));
        Assert.Equal(3, (int)res["rowsLoaded"]!);
        Assert.True((bool)res["eventFired"]!);
        // Exactly three rows with a status are expected in tmp_stock, so the reload replaces
        // earlier rows rather than adding to them.
        Assert.Equal(3, await Db.ScalarAsync<int>("SELECT count(*)::int FROM tmp_stock WHERE status IS NOT NULL"));
    }

    [Fact]
    public async Task Download_returns_the_archived_bytes()
    {
        var (id, stem) = await IngestArchivedAsync(StockCsv);
        var res = await f.Api.As(FilesFixture.Admin).GetAsync($"/files/{id}/download");
        Assert.Equal(StockCsv, await res.Content.ReadAsByteArrayAsync());
        // The attachment name is the stem plus the .csv extension.
        Assert.Equal(stem + ".csv", res.Content.Headers.ContentDisposition!.FileName);
    }

    [Fact]
    public async Task Download_serves_the_file_of_the_exact_stem_not_a_longer_name()
    {
        var (id, stem) = await IngestArchivedAsync(StockCsv);
        var archive = (await Db.ScalarAsync<string>("SELECT fnglobalproperty('UploadCompletePath')"))!;
        var queue = Path.Combine((await Db.ScalarAsync<string>("SELECT fnglobalproperty('UploadQueue')"))!, "uploaded");
        Directory.CreateDirectory(queue);
        // Moves the original into the queue's uploaded folder and leaves a longer-named stem_2.csv
        // in the archive, so a prefix match would serve the wrong file.
        File.Move(Path.Combine(archive, stem + ".csv"), Path.Combine(queue, stem + ".csv"));
        await File.WriteAllTextAsync(Path.Combine(archive, stem + "_2.csv"), "other\n");
        var res = await f.Api.As(FilesFixture.Admin).GetAsync($"/files/{id}/download");
        Assert.Equal(StockCsv, await res.Content.ReadAsByteArrayAsync());
        var repo = (FileIngestionRepository)f.Api.Services.CreateScope().ServiceProvider.GetRequiredService<IFileIngestionRepository>();
        // The repository resolves the queue copy, which shows it searches beyond the archive and
        // matches the stem exactly.
        Assert.Equal(Path.Combine(queue, stem + ".csv"), (await repo.ResolveOriginalFileAsync(id))!.Value.FullPath);
    }

    [Fact]
    public async Task Append_rows_tags_them_with_the_collector_and_replaces_them_on_a_reupload()
    {
        var table = "TMP_files_app_" + Sfx();
        var repo = (FileIngestionRepository)f.Api.Services.CreateScope().ServiceProvider.GetRequiredService<IFileIngestionRepository>();
        for (var i = 0; i < 2; i++)
        {
            // The same two rows are appended twice with collector value c1.
            var res = await repo.AppendRowsAsync(table, new MemoryStream(StockCsv), StockCsv.Length, "collectorid", "c1");
            Assert.True(res.Success, string.Join(" ", res.Errors));
        }
        // Only two c1 rows remain after two uploads of a two-row file, so the second upload
        // replaced the first one's rows.
        Assert.Equal("c1,c1", await Db.ScalarAsync<string>($"SELECT string_agg(collectorid, ',') FROM {table.ToLowerInvariant()}"));
    }

    [Fact]
    public async Task Delete_drops_the_row_and_its_table()
    {
        var (id, stem) = await IngestArchivedAsync(StockCsv);
        var admin = f.Api.As(FilesFixture.Admin);
        // With dropTable=true the tmp_ table goes too. to_regclass returns null when no such
        // relation exists.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/files/{id}?dropTable=true")).StatusCode);
        Assert.Null(await Db.ScalarAsync<string>("SELECT to_regclass(@t)::text", ("t", "tmp_" + stem)));
        // A second delete of the same id returns 404 because the row is gone.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/files/{id}")).StatusCode);
    }

    [Fact]
    public async Task An_editor_is_refused_the_admin_actions()
    {
        // 403 is expected here whether or not id 1 exists.
        var res = await f.Api.As(FilesFixture.Editor).DeleteAsync("/files/1");
        Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
    }

    [Fact]
    public async Task An_editor_is_refused_a_target_outside_the_editor_tables()
    {
        // TMP_Asset is outside the editor tables, so the editor's parse request is refused with
        // 403.
        var res = await f.Api.As(FilesFixture.Editor).PostAsync("/files/parse", Form(StockCsv, "x.csv", ("sourceTable", "TMP_Asset")));
        Assert.Equal(HttpStatusCode.Forbidden, res.StatusCode);
    }
}
