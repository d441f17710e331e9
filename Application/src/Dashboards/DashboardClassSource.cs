using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Application.Dashboards;

// Builds the query for a dashboard item that draws a class of collections instead of running a
// hand-written query.
//
// A value box counts one collection's items, a class's distinct items, or the number of
// collections in a class. A chart draws one bar per visible collection of the class. The bars
// can be ordered, cut to the biggest few, and filtered by end state.
//
// A bar chart or column chart can also be split into coloured segments by a second class. The
// split can be narrowed to the items of one list. Everything is measured in one query, per bar
// and per segment.

public sealed partial record DashboardClassSource
(
    bool ValueBox,
    int? ClassId,
    int? CollectionId,
    int? Top = null,
    string Sort = null,
    string State = null,
    string Count = null,
    int? SplitClassId = null,
    int? SplitTop = null,
    int? WithinId = null

)
{
    /// <summary>
    /// A palette rgb that is empty falls back to the collection's colour, the same as no palette
    /// row.
    /// </summary>
    private const string ChartColumns = """
        select c.name as "Collection", c.itemcount as "Items",
               coalesce(nullif(p.rgb, ''), c.colour) as _colour,
               '/views?CID=' || c.collectionid as _link
        """;

    // The palette is used when a class defines one, because that is the class colouring the
    // rest of the application. Otherwise the collection's own colour means something.
    private const string ChartFrom = """
          from a_collection c
          left join a_colourpalette p on p.class = c.colour
         where c.collectionclassid = {id}
           and not coalesce(c.ignore, false)
           and c.visible = true
           and c.itemcount > 0
        """;

    /// <summary>
    /// The pattern has seven digit places, so 1234567 prints as 1,234,567. FM drops the padding. A
    /// null count prints 0, and an unknown id returns no row.
    /// </summary>
    private const string ValueSql = """
        select to_char(coalesce(c.itemcount, 0), 'FM9,999,990') as "Items",
               '/views?CID=' || c.collectionid as _link
          from a_collection c
         where c.collectionid = {id}
        """;

    /// <summary>
    /// Counts distinct items, so an item in several collections of the class counts once. Hidden
    /// and empty collections are included.
    /// </summary>
    private const string ClassTotalSql = """
        select to_char(count(distinct ci.itemid), 'FM9,999,990') as "Items"
          from a_collectionitem ci
          join a_collection c on c.collectionid = ci.collectionid
         where c.collectionclassid = {id}
           and not coalesce(c.ignore, false)
        """;

    /// <summary>
    /// Hidden collections count here, but empty ones do not.
    /// </summary>
    private const string ClassCollectionsSql = """
        select to_char(count(*), 'FM9,999,990') as "Collections"
          from a_collection c
         where c.collectionclassid = {id}
           and not coalesce(c.ignore, false)
           and c.itemcount > 0
        """;

    // Bars, split. One query, joined twice: a bar to the items it holds, then to the others
    // those same items are also in.
    private const string SplitWith = """
        with bars as materialized (
          select c.collectionid, c.name, c."order"
            from a_collection c
           where c.collectionclassid = {id}
             and not coalesce(c.ignore, false)
             and c.visible = true
             and c.itemcount > 0{state}
        ), segs as materialized (
          select c.collectionid, c.name, c."order", coalesce(nullif(p.rgb, ''), c.colour) as colour
            from a_collection c
            left join a_colourpalette p on p.class = c.colour
           where c.collectionclassid = {split}
             and not coalesce(c.ignore, false)
             and c.visible = true
             and c.itemcount > 0
        ), pairs as materialized (
          select bi.collectionid as bar, si.collectionid as seg, count(distinct bi.itemid) as n
            from bars b
            join a_collectionitem bi on bi.collectionid = b.collectionid
            join a_collectionitem si on si.itemid = bi.itemid
            join segs s on s.collectionid = si.collectionid{within}
           group by bi.collectionid, si.collectionid
        ), totals as (
          select bar, sum(n) as total from pairs group by bar
        ), ranked as (
          select p.seg, row_number() over (order by sum(p.n) desc, s."order", s.name) as rank
            from pairs p
            join segs s on s.collectionid = p.seg
           group by p.seg, s."order", s.name
        )
        """;

    // No ORDER here, and no columns either — the caller selects and orders.
    private const string SplitFrom = """
          from pairs p
          join bars b on b.collectionid = p.bar
          join totals t on t.bar = p.bar
          join segs s on s.collectionid = p.seg
          join ranked r on r.seg = p.seg
        """;

    /// <summary>
    /// It is placed inside single quotes in the SQL, so it must not contain one.
    /// </summary>
    public const string OtherSegment = "Other";
    public const string SourceValue = "class";
    public const string CountCollections = "collections";
    public const string SortDescending = "desc";
    public const string SortAscending = "asc";

    // Narrows a chart's bars to the collections that are, or are not, in an end state.
    public const string StateEnd = "end";
    public const string StateNotEnd = "notend";

    public const string SplitMissingMessage = "The class this chart splits its bars by no longer exists. Choose another in the dashboard editor.";
    public const string WithinMissingMessage = "The list this chart counts items in no longer exists. Choose another in the dashboard editor.";

    // Reads a stored dashboard item's data. Returns null when the source is not a class, or when
    // the item is neither a chart nor a value box.
    public static DashboardClassSource Read
    (
        string itemType, string source, string classId, string collectionId, string top = null,
        string sort = null, string state = null, string count = null,
        string splitClassId = null, string splitTop = null, string withinId = null
    )
    {
        if (!string.Equals(source?.Trim(), SourceValue, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var type = (itemType ?? "").Trim().ToLowerInvariant();
        var valueBox = type == "valuebox";
        var chart = type == "chart";

        if (!valueBox && !chart)
        {
            return null;
        }

        // A value box takes only what it counts; older items have no count and mean items.
        if (valueBox)
        {
            // Top, sort and state are dropped. Count is either "collections" or null.
            return new DashboardClassSource
            (
                true,
                Id(classId),
                Id(collectionId),
                Top: null,
                Sort: null,
                State: null,
                Count: OneOf(count, CountCollections)
            );
        }

        var split = Id(splitClassId);

        // The segment top and the within list are read only where a split class is chosen.
        var splits = split.HasValue;

        // The first argument is ValueBox; this path builds a chart.
        return new DashboardClassSource
        (
            false,
            Id(text: classId),
            Id(text: collectionId),
            Top: TopOf(text: top),
            Sort: OneOf(sort, SortDescending, SortAscending),
            State: OneOf(state, StateEnd, StateNotEnd),
            Count: null,
            SplitClassId: split,
            SplitTop: splits ? TopOf(text: splitTop) : null,
            WithinId: splits ? Id(text: withinId) : null
        );
    }

    public static DashboardClassSource Read(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Without a data object every field reads as null, so the source check returns null.
        var data = item.TryGetProperty("data", out var d) ? d : default;

        return Read
        (
            Text(item, "type"),
            Text(data, "source"),
            Text(data, "classid"),
            Text(data, "collectionid"),
            Text(data, "top"),
            Text(data, "sort"),
            Text(data, "state"),
            Text(data, "count"),
            Text(data, "splitclassid"),
            Text(data, "splittop"),
            Text(data, "withinid")
        );
    }

    // A split is drawn only on a bar or column chart.
    public bool SplitsAs(string format) => !ValueBox && SplitClassId.HasValue && IsBarOrColumn(format);

    /// <summary>
    /// Holds only for a class-wide value box; a chosen collection overrides it.
    /// </summary>
    public bool CountsCollections => ValueBox && !CollectionId.HasValue && Count == CountCollections;

    /// <summary>
    /// A null format is neither bar nor column, so no split and no flip.
    /// </summary>
    public string Sql => SqlFor(format: null);

    // The query a given format runs.
    public string SqlFor(string format)
    {
        if (!IsChosen)
        {
            return null;
        }

        if (CountsCollection)
        {
            return ValueSql.Replace("{id}", CollectionId.Value.ToString(CultureInfo.InvariantCulture));
        }

        if (ValueBox)
        {
            return (CountsCollections ? ClassCollectionsSql : ClassTotalSql)
                .Replace("{id}", ClassId.Value.ToString(CultureInfo.InvariantCulture));
        }

        // The state filter appends an "and" to the where clause that ends ChartFrom.
        var from = ChartFrom.Replace("{id}", ClassId.Value.ToString(CultureInfo.InvariantCulture)) + StateFilter;
        var flip = IsHorizontalBar(format);

        if (SplitsAs(format))
        {
            return SplitSql(flip);
        }

        // A bar chart reads across, so its tallest bar belongs at the top; a column chart reads left to right.
        if (!Top.HasValue)
        {
            return ChartColumns + "\n" + from + "\n order by " + OrderBy("c.itemcount", "c.\"order\"", "c.name", flip);
        }

        // The inner query always takes the largest Top bars by item count, whatever the sort. The
        // outer query then reorders them. With Top 5 and asc, you get the five biggest, smallest
        // first.
        return
            "select \"Collection\", \"Items\", _colour, _link from (" + "\n" +
            ChartColumns + ",\n       c.\"order\" as _order" + "\n" + from +
            "\n order by c.itemcount desc, c.\"order\", c.name" + "\n limit " +
            Top.Value.ToString(CultureInfo.InvariantCulture) +
            "\n) t" +
            "\n order by " + OrderBy("t.\"Items\"", "t._order", "t.\"Collection\"", flip);
    }

    // The sort does not depend on whether a top was picked as well. A bar chart's tallest bar
    // belongs at the top, so its direction flips.
    private string OrderBy(string items, string order, string name, bool reversed)
    {
        // The flag means descending. With no sort, item count plays no part in the order.
        (string Column, bool Descending)[] keys = Sort switch
        {
            SortDescending => [(items, true), (order, false), (name, false)],
            SortAscending => [(items, false), (order, false), (name, false)],
            _ => [(order, false), (name, false)]
        };

        // Each key's direction is flipped when reversed. desc on a bar chart becomes "c.itemcount,
        // c."order" desc, c.name desc".
        return string.Join(", ", keys.Select(k => k.Column + (k.Descending != reversed ? " desc" : "")));
    }

    private static bool IsHorizontalBar(string format)
    {
        var f = (format ?? "").Trim().ToLowerInvariant();

        return f == "bar chart" || f == "bar";
    }

    // A split is for the bars in a column, which is what a colour is sorted across.
    private static bool IsBarOrColumn(string format)
    {
        var f = (format ?? "").Trim().ToLowerInvariant();

        return f == "bar chart" || f == "bar" || f == "column chart" || f == "column";
    }

    /// <summary>
    /// A null end state counts as not end.
    /// </summary>
    private string StateFilter => State switch
    {
        StateEnd => "\n   and coalesce(c.endstate, false)",
        StateNotEnd => "\n   and not coalesce(c.endstate, false)",
        _ => ""
    };

    // One row per bar and segment. The within list narrows which items count. The top keeps the
    // biggest bars. Segments beyond the segment top are folded into one "Other" segment, which
    // takes no colour of its own.
    private string SplitSql(bool reversed)
    {
        // Fills the {within} slot, which ends the pairs join. Only items that are also in list w
        // are counted.
        var within = WithinId is { } w ? "\n   where exists (select 1 from a_collectionitem wi where wi.collectionid = " + Number(w) + " and wi.itemid = bi.itemid)" : "";
        // With a top, only the bars with the largest totals are kept. Ties go to the collection
        // order, then the name. A total sums the segment counts, so an item in two segments of one
        // bar counts twice towards it.
        var basis = !Top.HasValue ? "" : "\n where p.bar in (select k.bar from totals k join bars kb on kb.collectionid = k.bar order by k.total desc, kb.\"order\", kb.name limit " + Number(Top.Value) + ")";
        // Segments are ranked once across every bar, including bars the top drops. A segment past
        // the segment top is renamed Other, and grouping by column 2 then merges those rows into
        // one per bar.
        var keep = SplitTop is { } t
            ? $"case when r.rank <= {Number(t)} then s.name else '{OtherSegment}' end"
            : "s.name";
        // The filter matches no row of an Other group, so its colour is null. Kept segments are
        // grouped by name, so two split collections sharing a name share one colour.
        var paint = SplitTop is { } u
            ? "min(s.colour) filter (where r.rank <= " + Number(u) + ")"
            : "min(s.colour)";

        // {state} lands inside the bars CTE, so the end state filters bars, not segments. Within
        // each bar, segments run by item count, largest first (column 3).
        return SplitWith
                .Replace("{id}", Number(ClassId.Value))
                .Replace("{state}", StateFilter)
                .Replace("{split}", Number(SplitClassId.Value))
                .Replace("{within}", within)
            + "\nselect b.name as \"Collection\",\n       " + keep + " as \"Segment\",\n       sum(p.n)::bigint as \"Items\",\n       " + paint + " as _colour,\n       '/views?CID=' || b.collectionid as _link\n" + SplitFrom + basis +
              "\n group by b.collectionid, b.name, b.\"order\", t.total, 2\n order by " + OrderBy("t.total", "b.\"order\"", "b.name", reversed) + ", 3 desc";
    }

    /// <summary>
    /// Only ints are spliced into the SQL text, printed without culture formatting.
    /// </summary>
    internal static string Number(int n)
        => n.ToString(CultureInfo.InvariantCulture);

    public string MissingMessage
    {
        get
        {
            if (CountsCollection)
            {
                return "The collection this value box counts no longer exists. Choose another in the dashboard editor.";
            }

            return ValueBox
                ? "The class this value box counts no longer exists. Choose another in the dashboard editor."
                : "The class this chart draws no longer exists. Choose another in the dashboard editor.";
        }
    }

    /// <summary>
    /// Accepts a sign and digits only. "12.0" or "1,200" give null, and negative numbers pass.
    /// </summary>
    private static int? Id(string text)
        => int.TryParse(text?.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n) ? n : null;

    // A number outside these bounds is ignored, as if no top had been chosen.
    private static int? TopOf(string text)
    {
        var n = Id(text);

        // 0 and 1001 give null.
        return n is > 0 and <= 1000 ? n : null;
    }

    /// <summary>
    /// Returns the matching constant, not the input, so "DESC" becomes "desc". Anything else gives
    /// null.
    /// </summary>
    private static string OneOf(string text, params string[] allowed)
        => allowed.FirstOrDefault(a => string.Equals(a, text?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static string Text(JsonElement e, string prop)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(prop, out var v) || v.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Values that are not strings, such as bare numbers, are read as their raw JSON.
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }
}
