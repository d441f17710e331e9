/*
 * Runs the static rules of the Application namespaces under xUnit, each fact giving chosen inputs
 * and asserting exact outputs. The facts cover column matching and CSV cells, import filters and
 * requirements, dashboard class sources and draft diffs, edit rules, project tasks, release and
 * runtime checks, entitlements, and the signed-document verifiers. Small helpers keep the inputs
 * short: Q lets JSON be written with single quotes, D builds dictionaries from flat pairs, and Cut
 * compares only the start of a message so that rewording the rest does not break a fact. The facts
 * share no state. Signing keys are made fresh in each run, and the zip checks write to new
 * temporary folders.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Application.Common.Helper;
using Application.Dashboards;
using Application.DevKey;
using Application.Dtos;
using Application.Edit;
using Application.Entitlement;
using Application.Register;
using Application.Release;
using static Xunit.Assert;
using CS = Application.Dashboards.DashboardClassSource;
using ES = Application.Entitlement.EntitlementStatus;

namespace Tests;

/// <summary>The static rules of Application, against the cases their own comments state.</summary>
public class RulesTests
{
    /// <summary>
    /// Every apostrophe becomes a double quote, so "{'a':1}" turns into {"a":1}. A literal passed
    /// through Q therefore can't hold a real apostrophe.
    /// </summary>
    static string Q(string s) => s.Replace('\'', '"');
    /// <summary>
    /// Pairs even and odd positions: D("a","1","b","2") gives {a:1, b:2}. With an odd count the
    /// last item is dropped, because kv.Length / 2 rounds down. A repeated key throws from
    /// ToDictionary.
    /// </summary>
    static Dictionary<string, string> D(params string[] kv) => Enumerable.Range(0, kv.Length / 2).ToDictionary(i => kv[2 * i], i => kv[2 * i + 1]);
    /// <summary>
    /// A null message gives "", so a fact can expect "" when no exception or refusal occurred. If n
    /// is longer than the text, the whole text is kept: Cut("abc", 2) is "ab" and Cut("abc") is
    /// "abc".
    /// </summary>
    static string Cut(string? s, int n = 20) => s?[..Math.Min(n, s.Length)] ?? "";
    /// <summary>
    /// Joins the Property of each formStructure entry in order and writes "-" where an entry has
    /// none. A document with no formStructure fails here.
    /// </summary>
    static string Props(string json) => string.Join(",", System.Text.Json.Nodes.JsonNode.Parse(json)!["formStructure"]!.AsArray().Select(c => (string?)c!["Property"] ?? "-"));
    /// <summary>
    /// The fixed "now" used by the entitlement and verifier facts, at midnight UTC with zero
    /// offset.
    /// </summary>
    static readonly DateTimeOffset Y25 = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>A { payload, sig } envelope signed with a throwaway key made inside the test; the programs have no key.</summary>
    static string Env(ECDsa k, object p)
    {
        // The signature is made over these exact bytes, and the same bytes are sent as the base64
        // payload. A verifier that decodes the payload therefore checks the very bytes that were
        // signed.
        var b = JsonSerializer.SerializeToUtf8Bytes(p);
        // SignData hashes with SHA-256. In .NET the ECDsa signature comes out as r followed by s,
        // each of fixed width.
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(b), sig = Convert.ToBase64String(k.SignData(b, HashAlgorithmName.SHA256)) });
    }

    [Fact]
    public void ColumnMatcher_and_CsvText()
    {
        // The expected scores fix the current weighting. A header and a column that are the same
        // after normalising score 100, a header with no letters or digits scores 0, and "amount"
        // against "amountdue" scores 83.
        Equal([100, 0, 83], new[] { ("Order ID", "order_id"), ("--", "x"), ("amount", "amountdue") }.Select(p => ColumnMatcher.Score(p.Item1, p.Item2)));
        // Splits at a lower-to-upper change, at a letter-to-digit change, and after a run of
        // capitals, then lowercases each piece.
        Equal(["order", "id", "2"], ColumnMatcher.Tokens("OrderID2"));
        // "b" and "A " both match "serial" at 100 and come back A first. The limit of 2 leaves out
        // the weaker matches, and each result is shown as column plus confidence.
        Equal(["A100", "b100"], ColumnMatcher.Rank("serial", [new("b", "serial"), new("A", "Serial "), new("serialnumber", null), new("zzz", null)], 2).Select(m => m.Column + m.Confidence));
        // A leading "=" or "@", or a "-" that starts a formula, gets an apostrophe, while "-1.5"
        // and "-abc" pass unchanged. Commas, quotes or edge spaces make the cell quoted with
        // doubled quotes. Markup is stripped and entities are decoded.
        Equal(["'=1", "-1.5", "'-A1+B1", "-abc", "\"a,\"\"b\"\"\"", "\"'@a \"", "a", "x <i>"],
            new object[] { "=1", "-1.5", "-A1+B1", "-abc", "a,\"b\"", "@a ", "a<br>", "<b>x</b>&lt;i&gt;" }.Select(CsvText.Cell));
    }

    [Fact]
    public void Import_filter_requirements_and_aliases()
    {
        ImportRowFilterRuleDto R(string h, string mode, params string[] v) => new() { Header = h, Mode = mode, Values = [.. v] };
        ImportRowFilterDto F(params ImportRowFilterRuleDto[] r) => new() { Rules = [.. r] };
        string[] h = ["Name", " Email ", "Site"];
        // A rule naming a header that isn't in the list produces a message rather than an
        // exception.
        Equal("The filter uses the", Cut(ImportRowFilter.Validate(F(R("x", "value", "a")), h), 19));
        List<List<string>> rows = [["a", "x@Corp.com", "S1"], ["b", "y@other.com", "S1"], ["c", "z@corp.com", "S2"], ["d"]];
        // Header names match ignoring case and edge spaces, and the email domain matches ignoring
        // case. A row must pass both rules, and the short row "d" is dropped too. The call returns
        // 2 here.
        Equal(2, ImportRowFilter.Apply(F(R("email", "emailDomain", "CORP.com"), R("site ", "value", "s1", "s2")), h, rows));
        // Apply removes rows from the list it is given.
        Equal(["a", "c"], rows.Select(r => r[0]));
        // 1001 rows with four columns. The first has "Yes" and "YES" and then blanks. The second
        // is blank. The third has eight addresses, two "x" values and then blanks. The last holds
        // a distinct number in every row.
        var c = ImportRowFilter.CountValues(["Ans", "ans", "Mail", "Id"], [.. Enumerable.Range(0, 1001).Select(i => new List<string> {
            i < 2 ? "Yes YES".Split()[i] : "", "", i < 8 ? $"u{i}@D.com" : i < 10 ? "x" : "", $"{i}" })]);
        // Values differing only in case are counted together under the first spelling. The blank
        // column is not reported, so only three columns come back. Domains are lowercased, and the
        // mail column still counts as email-like despite the "x" values. The id column reports
        // TooMany with a DistinctCount of 1001.
        Equal(("Yes2", "d.com8", 1001, 3), (c[0].Values[1].Value + c[0].Values[1].Count, c[1].EmailLike ? c[1].Domains[0].Value + c[1].Domains[0].Count : "", c[2].TooMany ? c[2].DistinctCount : 0, c.Count));
        // A blank value reads as "blank". Beyond three values the rest are summarised as "or N
        // more", and the rules are joined with "; ".
        Equal("S is a, blank, b or 2 more; the email domain of M is x", ImportRowFilter.Describe(F(R("S", "value", "a", " ", "b", "c", "d"), R("M", "emailDomain", "x"))));

        // The table name matches ignoring case. Each required field forms its own group and comes
        // back lowercased.
        Equal([["applicationid"], ["version"]], ImportRequirements.RequiredFields("tmp_application", ["ApplicationId", "Version"]));
        // Mapping "VERSION" satisfies Version ignoring case. The name-or-id alternatives stay
        // unmet and are reported together as one requirement.
        Equal("Map a column to applicationname or applicationid before loading. It is required.",
            ImportRequirements.MissingMessage("TMP_Application", ["ApplicationName", "ApplicationId", "Version"], ["VERSION"]));
        // The four lists are concatenated, so this checks their combined output and order. Source
        // spellings such as "SITE" are kept, while the defaulted and system-set names are
        // lowercase.
        Equal(["SITE", "Name", "heartbeat", "heartbeatassumed"], [.. ImportRequirements.IdentityColumns("TMP_Stock_Peripheral", ["Name", "SITE"]),
            .. ImportRequirements.UnmappedDefaults("User", ["Heartbeat"], []), .. ImportRequirements.SystemSetColumns("TMP_Asset"), .. ImportRequirements.SystemSetColumns("User")]);
        // Both the table keys and the alias keys are looked up with mixed case.
        Equal(["username", "assetid"], new[] { "tmp_user_ad", "TMP_Entra_Device" }.Select(t => KnownSourceAliases.BySourceTable[t]["display NAME"]));
    }

    [Fact]
    public void DashboardClassSource_and_DashboardLook()
    {
        // A chart whose source is sql, and a table, both give no class source.
        Null(CS.Read("chart", "sql", "1", null) ?? CS.Read("table", "class", "1", null));
        // Type and source are trimmed and matched ignoring case, and the count kind is lowercased.
        // The empty fourth argument ends up as null, and the top value is not kept for a value
        // box.
        var vb = CS.Read(" ValueBox ", "CLASS", "7", "", top: "5", count: "Collections");
        Equal(new CS(true, 7, null, Count: "collections"), vb);
        // The with-copy shows that the SQL is built from the current fields, so a collection
        // filter appears once a collection is set.
        Equal((true, true), (vb.Sql.Contains("count(*)"), (vb with { CollectionId = 12 }).Sql.Contains("where c.collectionid = 12")));
        // Top "0" and splitTop (which has no split class to apply to) are not kept, and sort and
        // state are lowercased.
        var c = CS.Read("chart", "class", "3", null, top: "0", sort: "DESC", state: "End", splitTop: "4");
        Equal(new CS(false, 3, null, Sort: "desc", State: "end"), c);
        // Descending sort also orders by "order" and name descending, and state "end" adds the
        // endstate filter.
        EndsWith("\n   and coalesce(c.endstate, false)\n order by c.itemcount, c.\"order\" desc, c.name desc", c.SqlFor("Bar Chart"));
        // With a top, the inner query is limited and the outer query then reorders the rows
        // ascending.
        EndsWith("c.name\n limit 5\n) t\n order by t.\"Items\", t._order, t.\"Collection\"", (c with { Top = 5, Sort = "asc" }).SqlFor("column"));
        using var doc = JsonDocument.Parse(Q("{'type':'chart','data':{'source':'class','classid':5,'splitclassid':'8','splittop':2}}"));
        var s = CS.Read(doc.RootElement);
        // A split class id written as a string is accepted. Column charts keep the top-ranked
        // split names and merge the rest into 'Other', while line charts don't rank.
        Equal((8, true, false), (s.SplitClassId, s.SqlFor(" Column Chart").Contains("when r.rank <= 2 then s.name else 'Other'"), s.SqlFor("line").Contains("r.rank")));
        // Three or six hex digits are accepted, trimmed and kept in their original case. Four or
        // eight digits give null.
        Equal(["#0af", "#00AAff", null, null], new[] { " #0af", "#00AAff", "#0aff", "#00aaff80" }.Select(DashboardLook.Colour));
    }

    [Fact]
    public void DashboardDraftDiff_describes_and_picks_checks()
    {
        var pub = Q(@"{'Items':[{'uuid':'i1','general':{'title':'S','tile':6},'data':{'sql':'q1'}},{'uuid':'i2'},{'uuid':'i3','type':'valuebox','data':{'source':'class','classid':4}}],
            'Groups':[{'uuid':'g','general':{'title':'G'}}],'Widgets':[{'uuid':'w','general':{'active':false},'data':{'sql':'q3'}}]}");
        var draft = Q(@"{'Items':[{'uuid':'i3','type':'valuebox','data':{'source':'class','classid':4,'collectionid':9}},{'uuid':'i1','general':{'title':'S2'},'data':{'sql':'q2'}},
            {'uuid':'i4','type':'Venn','data':{'venndata':[{'labeldata':'A','sqldata':'q5'}]}}],'Groups':[{'uuid':'g','general':{'title':'G','active':false}}],
            'Widgets':[{'uuid':'w','general':{'title':'M'},'data':{'sql':'q3'}}]}");
        // Groups are reported first, then draft items in draft order, then removals, "Items
        // rearranged" (i3 moved ahead of i1) and widgets. A missing title reads "Untitled" plus
        // the type, or "item" when there is no type. The tile dropped from i1 produces no line.
        Equal(["G group: switched off", "Untitled valuebox: now counts a collection", "S2: query edited, renamed from \"S\"", "Untitled venn: added", "Untitled item: removed",
            "Items rearranged", "M marker widget: title added, switched on"], DashboardDraftDiff.Describe(pub, draft).Select(c => c.Text));
        // Only new or edited queries are listed, and a venn set is wrapped to select item ids. The
        // widget is listed although its sql is the same in both documents.
        Equal([("i1", "S2", "q2"), ("i4", "Untitled venn, set \"A\"", "select a.itemid from ( q5 ) a"), ("w", "M marker widget", "q3")], DashboardDraftDiff.QueriesToCheck(pub, draft));
        // Identical documents give nothing to check.
        Empty(DashboardDraftDiff.QueriesToCheck(pub, pub));
        var chart = Q("{'Items':[{'uuid':'c','type':'chart','data':{'source':'class','classid':4,'top':3}}]}");
        // The first Replace changes only the chart's top, which needs no check. The second changes
        // its class id, which does.
        Equal([1, 0, 1], new[] { (pub, draft), (chart, chart.Replace("3}", "5}")), (chart, chart.Replace(":4", ":5")) }.Select(p => DashboardDraftDiff.ClassSourcesToCheck(p.Item1, p.Item2).Count));
        // Whitespace differences don't matter, and text that isn't JSON returns false instead of
        // throwing.
        True(DashboardDraftDiff.SameDocument("{\"a\": 1}", "{ \"a\":1 }") && !DashboardDraftDiff.SameDocument("x", "y"));
    }

    [Fact]
    public void Edit_rules()
    {
        // Only trimmed negative integers other than -1 count as controlled ids here.
        Equal([true, false, false], new[] { " -7 ", "-1", "abc" }.Select(ControlledRowEditRules.IsControlledId));
        var row = new ControlledRow("ID", [new("ID", 0), new("name", 0), new("desc", 4), new("sql", 0)]);
        // Keys are matched to row columns ignoring case, and the caller's spelling comes back. The
        // key column, "desc" and the unknown "x" are kept.
        Equal(["Name"], ControlledRowEditRules.KeysToStrip(["id", "Name", "DESC", "x"], row));
        // The hidden columns for " sys_event " are passed with the name trimmed.
        True(ControlledRowEditRules.TryMarkReadOnly(Q("{'formStructure':[{'Column':'name','Property':'R'},{'Column':'desc'},{'Column':'sql'},{'Column':'o','Property':'readonly'}],'recordData':{'SQL':'x'}}"),
            row, out var m, ControlledRowEditRules.HiddenColumns(" sys_event ")));
        // name gains READONLY, desc is untouched, and sql becomes HIDDEN with its record value
        // emptied, even though the record spells it "SQL". A flag is appended after recordData.
        Equal(("R,READONLY,-,HIDDEN,readonly", true), (Props(m), m.EndsWith(Q("'recordData':{'SQL':''},'controlledReadOnly':true}"))));
        // Text that isn't JSON returns false instead of throwing.
        False(ControlledRowEditRules.TryMarkReadOnly("nope", row, out _));

        True(DevOnlyFields.TryHideFromForm(Q("{'formStructure':[{'Property':'R,devonly'},{'Property':'R'}]}"), out m));
        // Only the entry marked devonly changes, and its whole Property is replaced.
        Equal("HIDDEN,R", Props(m));
        // With "A " two of the three keys are stripped. A column name that is only a space strips
        // nothing.
        Equal([2, 0], new[] { ["A ", " "], new[] { " " } }.Select(c => DevOnlyFields.KeysToStrip(["a", "Ä", "b"], c).Count));

        // Compared as trimmed text, so "-01" is not a new record.
        Equal([true, false], new[] { " -1 ", "-01" }.Select(NewCollectionRules.IsNewRecord));
        True(NewCollectionRules.TrySimplifyForm(Q("{'formStructure':[{'Column':' Name'},{'Column':'c','Property':'R'},{'Column':'i','Property':'hidden'}]}"), out m));
        // The Name column is left as it was, and every other column is hidden. An existing
        // "hidden" keeps its spelling.
        Equal("-,HIDDEN,hidden", Props(m));
        // An identity value alone means the row already exists. An explicit insert, or an identity
        // field whose value isn't supplied, still inserts.
        Equal([true, true, false, true], new[] { D(), D("_Operation", "insert", "_IdentityValue", "5"), D("_IdentityValue", "5"), D("_IdentityField", "id", "CollectionID", "3") }.Select(NewCollectionRules.WillInsert));
        // Whitespace runs become single underscores after trimming. The class id comes from the
        // trimmed D_ value, and "2.0" is not used.
        Equal(("My_New_Set", 7), (NewCollectionRules.CrefFromName("  My  New Set "), NewCollectionRules.ClassId(D("collectionclassid", "2.0", "D_collectionclassid", " 7 "))));

        // A bare name takes the admin's domain, a name that already has a domain is kept, and an
        // admin with no domain gives the trimmed name.
        Equal(["DOM\\j", "O\\x", "j"], new[] { ("j", "DOM\\admin"), ("O\\x", "DOM\\a"), (" j ", "\\admin") }.Select(p => CvUserEditRules.SignInFor(p.Item1, p.Item2)));
        // Shows the refusal, or when Apply accepts, the parameters left after the first entry,
        // which records what Apply removed or added.
        string A(int stored, bool dev, params string[] kv) { var p = D(["Auth_User", "d", .. kv]); return Cut(CvUserEditRules.Apply(p, stored, 2, dev) ?? string.Join(",", p.Skip(1).Select(x => x.Key + x.Value))); }
        // The cases in order: sign-in missing, a role that isn't a number, a raised role without
        // developer rights, an unknown role, extra keys dropped with MaxRoleID set to the role,
        // RoleID removed, and a trimmed role copied into MaxRoleID.
        Equal(["Enter the sign-in th", "Choose a role.", "Only a developer can", "Choose a role from t", "MaxRoleID4", "", "RoleID6,MaxRoleID6"], new[] { Cut(CvUserEditRules.Apply(D(), 3, 3, false)),
            A(3, false, "RoleID", "x"), A(3, false, "RoleID", "6"), A(3, true, "RoleID", "-1"), A(4, false, "RoleID", "4", "LastAccess", "x", "MaxRoleID", "9"), A(6, false, "RoleID", "6"), A(3, true, "RoleID", " 6 ") });
        var form = Q("{'formStructure':[{'Column':'RoleID','lookupOptions':[{'value':'3'},{'value':'6'},{'value':'7'}]}],'recordData':{'roleid':7}}");
        // A developer gets the form unchanged. Otherwise only option 6 is removed, and 7, the
        // record's current role, stays.
        Equal([form, form.Replace("{\"value\":\"6\"},", "")], new[] { true, false }.Select(dev => CvUserEditRules.LimitRoleLists(form, dev)));
    }

    [Fact]
    public void ProjectTasks_and_FormattedText()
    {
        DateOnly d(int day) => new(2024, 1, day);
        // A month and day written without leading zeros are rejected, and the message names the
        // field.
        Equal("End must be a date.", Record.Exception(() => ProjectTasks.Date("2024-1-5", "End")).Message);
        string Deps(params (int, int[])[] g) => Cut(Record.Exception(() => ProjectTasks.CheckDependencies(g.ToDictionary(x => x.Item1, x => (IReadOnlyCollection<int>)x.Item2), 1))?.Message, 12);
        // A self-dependency, a dependency on an unknown task, and a cycle each throw their own
        // message.
        Equal(["A task canno", "A task can o", "Those depend"], new[] { Deps((1, [1])), Deps((1, [9])), Deps((1, [2]), (2, [3]), (3, [1])) });
        // A false flag starts the next line and a true one stays on the current line.
        Equal([0, 0, 1, 1, 1, 2], ProjectTasks.Lines([true, true, false, true, true, false]));
        ProjectTaskDto T(int s, int e, bool same, bool ms = false) => new() { Id = s, Name = "T" + s, StartDate = ProjectTasks.Text(d(s)), EndDate = ProjectTasks.Text(d(e)), SameLine = same, Milestone = ms };
        string Lines(params ProjectTaskDto[] t) => Cut(Record.Exception(() => ProjectTasks.CheckLines(t))?.Message, 45);
        // Sharing a boundary day on one line counts as overlap, and a milestone is reported "on"
        // its day. In the third case the tasks fit once T2 opens its own line.
        Equal(["\"T5\" overlaps \"T1\" (1 Jan 2024 to 5 Jan 2024)", "\"T3\" overlaps \"T5\" (on 5 Jan 2024) on the sam", ""],
            new[] { Lines(T(1, 5, false), T(5, 9, true)), Lines(T(5, 9, false, true), T(3, 5, true)), Lines(T(1, 5, false), T(6, 9, true), T(2, 9, false)) });
        // For a milestone, a new end day and a percentage below 100 produce no description.
        Empty(ProjectTasks.Describe("M", d(1), d(1), 40, "", "M", d(1), d(2), 60, "", "M", false, true, true));
        // Reaching 100 reads as done for a milestone. A task lists its rename, moved start and
        // percentage, each with the old value.
        Equal(["Milestone M: done", "Task B: renamed from \"b\", starts 3 Jan 2024 (was 1 Jan 2024), 50% done (was 20%)"],
            [.. ProjectTasks.Describe("M", d(1), d(1), 40, "", "M", d(1), d(1), 100, "", "M", false, true, true), .. ProjectTasks.Describe("B", d(1), d(9), 20, "", "b", d(3), d(9), 50, "", "B", false)]);
        // Paragraphs and line breaks become newlines, and list items become "- " lines. Scripts
        // are dropped whole, and entities are decoded only in markup, so plain text is just
        // trimmed.
        Equal(["a\nb", "- x\n- y <b>", "a\nb", "a &amp; b"],
            new[] { "<p>a</p><p>b</p>", "<ul><li>x</li><li>y &lt;b&gt;</li></ul><script>z</script>", "a&nbsp;<br/>b", " a &amp; b " }.Select(FormattedText.ToPlain));
    }

    [Fact]
    public void Release_rules()
    {
        var t = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // An unreadable candidate never applies. The other cases apply when the candidate is
        // strictly newer, or when the current stamp is unreadable.
        Equal([false, true, true, false], new[] { ("x", null, true), ("20240102-030405", "y", false), ("20240102-030405", "20240101-000000", true), ("20240102-030405", "20240102-030405", true) }
            .Select(c => ReferenceDataRules.SnapshotNewer(c.Item1, c.Item2, c.Item3).Apply));
        DateTime? At(int s) => t.AddSeconds(s);
        // Names match ignoring case, and the result is sorted. "A" is only 60 seconds newer than
        // its copy and is kept, while 61 seconds replaces. An installed copy without a time is
        // replaced, as is a missing one, but a null candidate over an existing copy is not.
        Equal(["b", "d", "e"], ReferenceDataRules.DocumentsToReplace(new Dictionary<string, DateTime?> { ["e"] = At(0), ["b"] = At(61), ["A"] = At(60), ["c"] = null, ["d"] = null },
            new Dictionary<string, DateTime?> { ["a"] = At(0), ["B"] = At(0), ["C"] = At(0), ["E"] = null }));
        // "Now" is seven days after t. Exactly seven days old is not stale, eight is, and an
        // unknown age always gives a reason.
        Equal(["c: its age cannot be read, so it cannot be shown t", "", "c: last refreshed 2024-01-01 03:04 UTC, 8 days ago"],
            new[] { null, At(0), At(-86400) }.Select(a => Cut(ReferenceDataRules.StaleReason("c", a, t.AddDays(7)), 50)));

        // A trailing version suffix is replaced, the name is trimmed, and a blank name falls back
        // to the second argument.
        Equal(["o-v2", "o-v2", "f-v2"], new[] { ("o-v1", "x"), (" o ", "x"), ("  ", "f") }.Select(p => ReleaseLine.Channel(p.Item1, p.Item2)));
        Equal([3, 1, 1], new[] { "v3.1.0", "10.0.0", "2.0.0-beta" }.Select(ReleaseLine.LineOfVersion));
        // A leading BOM and a trailing newline are ignored, while a sign or a zero gives null.
        Equal([16, null, null], new[] { "\uFEFF16\n", "+15", "0" }.Select(PgEngine.ParseDataMajor));

        var floor = new Version(10, 0, 8);
        // Comment lines, the BOM, carriage returns and a trailing comment are skipped.
        Equal(floor, BundledRuntime.ParseFloor("# floor\r\n\uFEFF10.0.8 # pinned\r\n"));
        // More than one version, or one without three parts, is refused.
        All(new[] { "10.0.8\n10.0.9", "10.0" }, bad => Throws<FormatException>(() => BundledRuntime.ParseFloor(bad)));
        // Only the text before " floor" or ", the" is compared. A prerelease of the floor counts
        // as below it, build metadata does not, and a wrong major or a null version is reported.
        Equal(["10.0.7, below the", "10.0.8-rc.1, below the", null, null, "9.0.9, which is not .NET 10.0", "an unreadable version ''"],
            new[] { "10.0.7", "10.0.8-rc.1", "10.0.8+abc", "10.0.9-rc.1", "9.0.9", null }.Select(v => BundledRuntime.VersionFault(v, floor)?.Split([" floor", ", the"], 0)[0]));
        IEnumerable<string> Zip(params (string Name, string Text)[] entries)
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "r.zip");
            using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var (n, x) in entries)
                    using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(Q(x));
            // Each fault is cut at its first comma or bracket, so only the file and the kind of
            // fault are compared.
            return BundledRuntime.CheckZip(path, floor).Faults.Select(f => f.Split([',', '('])[0].Trim());
        }
        string Pack(string v) => $"{{'libraries':{{'runtimepack.X.Runtime.r/{v}':{{'type':'runtimepack'}},'F/1':{{'type':'package'}}}}}}";
        // The runtimeconfig holds a comment and trailing commas, and A still reports no fault.
        var cfg = ("A.runtimeconfig.json", "{'runtimeOptions':{/* c */'includedFrameworks':[{'name':'X','version':'10.0.9'},],}}");
        // A passes. S has no runtime pack and names a shared framework, B is broken JSON, and O
        // bundles a runtime below the floor.
        Equal(["S.deps.json records no bundled runtime pack", "S.runtimeconfig.json names a shared framework", "B.deps.json is not readable JSON", "O.deps.json carries X 10.0.2"],
            Zip(("A.deps.json", Pack("10.0.9")), cfg, ("S.deps.json", "{'libraries':{}}"), ("S.runtimeconfig.json", "{'runtimeOptions':{'framework':{}}}"), ("B.deps.json", "{"), ("O.deps.json", Pack("10.0.2"))));
        // A zip without any deps.json gives exactly one fault.
        Equal("there is no deps.json in it", Single(Zip(cfg)));
    }

    [Fact]
    public void Entitlement_rules()
    {
        // Status is trimmed and matched ignoring case, and the spelling "canceled" is reported as
        // "cancelled".
        Equal(["cancelled", "not-renewed", null], new[] { ES.EndReason(" CANCELED"), ES.EndReason("active", false, true, 30), ES.EndReason("active", true, true, 30) });
        // Revoked, or dev without the final flag, falls back to community. With the flag, dev
        // keeps the tier whatever its case.
        Equal(["community", "community", "professional"], new[] { ES.EffectiveTier("professional", "revoked", false),
            ES.EffectiveTier("professional", "dev", false), ES.EffectiveTier("Professional", "DEV", true, true) });
        // For the count of 17, the last argument moves the result from false at 13 to true at 14.
        // A true first argument gives (0, false) whatever the numbers.
        Equal([(16, true), (17, false), (17, true), (0, false)], new[] { ES.Cover(false, "x", false, false, null, 16, 0),
            ES.Cover(false, "x", false, false, null, 17, 13), ES.Cover(false, "x", false, false, null, 17, 14), ES.Cover(true, "x", false, false, -3, 1, 99) });
        // Trimmed text with an offset becomes the same instant as Y25. Text without an offset is
        // refused.
        True(SignedEndTime.TryParse(" 2025-01-01T01:00:00+01:00", out var e) && e == Y25 && !SignedEndTime.TryParse("2025-01-01T10:00:00", out _));
        // An expiry equal to now counts as ended and one second later does not. A number counts as
        // ended, and a null expiry does not.
        Equal([true, false, true, false], new[] { "'2025-01-01T00:00:00Z'", "'2025-01-01T00:00:01Z'", "5", "null" }
            .Select(j => SignedEndTime.StoredLicenceEnded(Convert.ToBase64String(Encoding.UTF8.GetBytes(Q("{'expiresUtc':" + j + "}"))), Y25)));
        var links = CheckoutLinkRules.Parse(Q("{'monthly':'https://pay/m','annual':'http://pay/y','testMode':'true'}"));
        // The http annual link and the text "true" for test mode are not taken. Empty JSON yields
        // null.
        Equal((new CheckoutLinks("https://pay/m", "", "", false), true, false, null), (links, CheckoutLinkRules.ToConfig(links, false).Enabled, CheckoutLinkRules.ToConfig(links, true).Enabled, CheckoutLinkRules.Parse("{}")));
        Equal([false, true, false], new[] { ExposureLicence.IsLicensed("no", "x", true, false), ExposureLicence.IsLicensed(null, null, false, false),
            ExposureLicence.IsLicensed(null, "professional", false, true) });
        var me = new AuthMeDto { Tier = "professional", LicenceExpired = true, RoleSlug = "editor" };
        ServerPlan.Apply(me);
        // Apply sets the server tier, clears the expired flag and maps the editor role to 4.
        Equal(("multiuser", false, 4, false), (me.Tier, me.LicenceExpired, me.EffectiveRoleId, ServerPlan.LicenceInForce("professional", "dev")));
    }

    [Fact]
    public void Verifiers_check_signature_site_user_and_expiry()
    {
        using var k = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = k.ExportSubjectPublicKeyInfoPem();
        // late moves the check day forward, and now moves the clock by ticks from Y25. The result
        // is the tier, "ended", or the start of the error.
        string V(string env, int late = 0, bool accept = false, string? key = null, int now = -1, string site = "S1") => EntitlementVerifier.Verify(env, key ?? pem,
            site, new DateOnly(2025, 1, 13 + late), Y25.AddTicks(now), accept) is var r && r.Ok ? (r.Ended ? "ended" : r.Payload!.Tier) : Cut(r.Error);
        // periodEnd plus graceDays lands on the base check day, so one day later it expires. The
        // padded lowercase site still has to match.
        var doc = Env(k, new { siteRef = " s1 ", tier = "professional", periodEnd = "2025-01-10", graceDays = 3 });
        var timed = Env(k, new { siteRef = "S1", expiresUtc = "2025-01-01T00:00:00Z" });
        // In order: valid, expired, expiry accepted as ended, wrong site, wrong key, no key, not
        // an envelope, empty payload, no tier read as community, an end time equal to now, the
        // same accepted as ended, and an end time without an offset, refused even when accepted.
        Equal(["professional", "This document expire", "ended", "This document is for", "Signature does not m", "This build has no si", "That isn't a valid e",
            "The document is miss", "community", "This licence ended o", "ended", "This licence's end t"],
            new[] { V(doc), V(doc, 1), V(doc, 1, true), V(doc, site: "S2"), V(Env(other, new { siteRef = "S1" })), V(doc, key: " "), V("[]"), V(Q("{'payload':'','sig':'x'}")),
                V(timed), V(timed, now: 0), V(timed, 0, true, now: 0), V(Env(k, new { siteRef = "S1", expiresUtc = "2025-01-01T00:00:00" }), 0, true) });

        var dk = Env(k, new { siteRef = "S1", authUser = "DOM\\dev" });
        string W(string site, string user, string? env = null) => DevKeyVerifier.Verify(env ?? dk, pem, site, user) is var r && r.Ok ? "ok" : Cut(r.Error);
        // Site and user are trimmed and matched ignoring case. Prefixing the signature changes its
        // bytes, so it no longer verifies.
        Equal(["ok", "This dev key was iss", "Signature does not m"],
            new[] { W(" s1", " dom\\DEV "), W("S1", "DOM\\x"), W("S1", "DOM\\dev", dk.Replace("\"sig\":\"", "\"sig\":\"AAAA")) });
        string C(string? nonce, string? exp) => DevKeyVerifier.CheckApply(new() { Nonce = nonce, ExpiresUtc = exp }, Y25) is var c ? $"{Cut(c.Refusal)}|{c.EndsUtc:ss}" : "";
        // A blank nonce with no expiry is refused, and a nonce with a blank expiry is accepted
        // with no end. An end time without an offset is refused. An end equal to now is refused,
        // and an end one second later is accepted with that end.
        Equal(["This dev key is an o|", "|", "This dev key's end t|", "This dev key ended o|00", "|01"],
            new[] { C(" ", null), C("n1", " "), C("n1", "2025-01-01 00:00"), C(null, "2025-01-01T00:00:00Z"), C(null, "2025-01-01T00:00:01Z") });
    }
}
