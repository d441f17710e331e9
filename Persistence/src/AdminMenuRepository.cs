/*
 * Builds the context an admin menu needs for one record by running a series of PostgreSQL lookups
 * over one opened connection and filling a single AdminMenuContextDto. Each numbered section runs
 * only when its inputs are non-empty or parse, so a blank parameter skips those queries and leaves
 * the matching DTO fields at their defaults. The actionalytic section derives two forms of the
 * name and uses them for global-status calls, count queries, a button query keyed on the parsed
 * state, and a video file check under wwwRoot. Commands and readers are disposed before the next
 * command runs on the shared connection.
 */
using System;
using System.Threading.Tasks;
using Application.Dtos;
using Application.RepositoryInterfaces;
using Npgsql;

// ---------------------------------------------------------------------------
// FILE: Dao/AdminMenuRepository.cs
// PURPOSE: Repository implementation for AdminMenu. ONE method: GetContextAsync.
// ---------------------------------------------------------------------------

namespace Persistence
{
    /// <summary>
    /// Keeps no per-call state beyond the factory, so each GetContextAsync call opens and disposes
    /// its own connection.
    /// </summary>
    public class AdminMenuRepository : IAdminMenuRepository
    {
        private readonly PgConnectionFactory _pg;

        public AdminMenuRepository(PgConnectionFactory pg) => _pg = pg;

        // -------------------------------------------------------------------
        /// <summary>
        /// Calls all context lookup queries and assembles one DTO.
        /// </summary>
        public async Task<AdminMenuContextDto> GetContextAsync(
            string tableRef, string recordId,
            string classId, string collectionId,
            string classRef, string actionalytic, string wwwRoot)
        {
            // Every query below shares this one connection, and await using closes it when the
            // method returns or throws.
            await using var conn = _pg.Create();
            await conn.OpenAsync();
            var dto = new AdminMenuContextDto();

            // ---- 1. CommentOn for tableRef ---------------------------------
            if (!string.IsNullOrEmpty(tableRef) && !string.IsNullOrEmpty(recordId))
            {
                // The ::int cast makes the scalar an integer, so "1" is the usual match and "true"
                // covers a textual result; with no matching row the scalar is null and CommentOn
                // becomes false.
                await using var cmd = new NpgsqlCommand("SELECT coalesce(CommentOn,false)::int AS CommentOn FROM A_TablePermit WHERE \"table\"=@Ref", conn);
                cmd.Parameters.AddWithValue("@Ref", tableRef);
                var v = await cmd.ExecuteScalarAsync();
                var s = v?.ToString();
                dto.CommentOn = (s == "1" || s == "true");
            }

            // ---- 2. ClassRef fallback from classId -------------------------
            if (string.IsNullOrEmpty(classRef) && !string.IsNullOrEmpty(classId) && long.TryParse(classId, out _))
            {
                // Runs only when classRef is blank and classId is numeric: classRef "" with
                // classId "42" looks up class 42, while classRef "X" keeps "X" whatever classId
                // is; a blank classRef with a non-numeric classId is copied through unchanged.
                await using var cmd = new NpgsqlCommand("SELECT coalesce(CLASSREF,'') AS ClassRef FROM A_CollectionClass WHERE CollectionClassID=@CID", conn);
                cmd.Parameters.AddWithValue("@CID", long.Parse(classId));
                var v = await cmd.ExecuteScalarAsync();
                dto.ClassRef = v?.ToString() ?? "";
            }
            else
            {
                dto.ClassRef = classRef;
            }

            // Assigned only by the TryParse below and read only inside that branch.
            long classIdLong;

            // ---- 3. Collections for classId + DefaultCollectionID ----------
            if (!string.IsNullOrEmpty(classId) && long.TryParse(classId, out classIdLong))
            {
                {
                    await using var cmd = new NpgsqlCommand("SELECT coalesce(DefaultCollectionID,0) AS DefCID FROM A_CollectionClass WHERE CollectionClassID=@CID", conn);
                    cmd.Parameters.AddWithValue("@CID", classIdLong);
                    var defV = await cmd.ExecuteScalarAsync();
                    // A missing class row gives a null scalar, TryParse fails and the result is 0,
                    // the same value coalesce gives for a null DefaultCollectionID.
                    dto.DefaultCollectionId = long.TryParse(defV?.ToString(), out var d) ? d : 0;
                }
                {
                    // Collections with no order value sort as 0 and ties are broken by name.
                    await using var cmd = new NpgsqlCommand("SELECT c.CollectionID, coalesce(c.name,'') AS Name FROM A_Collection c WHERE c.CollectionClassID=@CID ORDER BY coalesce(c.\"order\",0), c.name", conn);
                    cmd.Parameters.AddWithValue("@CID", classIdLong);
                    await using var r = await cmd.ExecuteReaderAsync();
                    while (await r.ReadAsync())
                        dto.Collections.Add(new AdminMenuCollectionDto
                        {
                            CollectionId = Convert.ToInt64(r["CollectionID"]),
                            Name = r["Name"]?.ToString() ?? ""
                        });
                }
            }

            // ---- 4. Actionalytic state, buttons, video, etc. --------------
            if (!string.IsNullOrEmpty(actionalytic))
            {
                // Both forms come from the raw name: "Stock Check" becomes "StockCheck" here and
                // "Stock_Check" on the next line. The space-free form is used only as the button
                // Context; the underscore form builds every status name, class reference,
                // dashboard reference and video file name.
                var act = actionalytic.Replace(" ", "");
                var actUnder = actionalytic.Replace(" ", "_");
                var adto = new AdminMenuActionalyticDto();

                // Operational state
                {
                    await using var cmd = new NpgsqlCommand("SELECT getglobalstatus(@Name) AS Value", conn);
                    // For "Stock Check" this reads the status named "Actionalytic-Stock_Check".
                    cmd.Parameters.AddWithValue("@Name", "Actionalytic-" + actUnder);
                    var v = await cmd.ExecuteScalarAsync();
                    adto.State = v?.ToString() ?? "";
                }
                // Run state
                {
                    await using var cmd = new NpgsqlCommand("SELECT getglobalstatus(@Name) AS Value", conn);
                    cmd.Parameters.AddWithValue("@Name", "Process-" + actUnder);
                    var v = await cmd.ExecuteScalarAsync();
                    adto.RunState = v?.ToString() ?? "";
                    // ResetRef is filled only when a run state exists, so a blank RunState also
                    // leaves ResetRef blank.
                    adto.ResetRef = string.IsNullOrEmpty(adto.RunState) ? "" : "Process-" + actUnder;
                }
                // Has collection class
                {
                    // ClassRef is compared case-insensitively, so "stock_check" and "Stock_Check"
                    // both count.
                    await using var cmd = new NpgsqlCommand("SELECT COUNT(*) FROM A_CollectionClass WHERE lower(ClassRef)=lower(@Ref)", conn);
                    cmd.Parameters.AddWithValue("@Ref", actUnder);
                    var cnt = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                    adto.HasCollectionClass = cnt > 0;
                    // Get description
                    if (adto.HasCollectionClass)
                    {
                        {
                            // left(...,999) caps the returned text, while Len is the full length;
                            // Description is assigned only when that length is above zero,
                            // otherwise it keeps its DTO default.
                            await using var descriptionCmd = new NpgsqlCommand(
                                "SELECT left(coalesce(Description,''),999) AS Description, length(coalesce(Description,''))::int AS Len FROM A_CollectionClass WHERE lower(ClassRef)=lower(@Ref) LIMIT 1", conn);
                            descriptionCmd.Parameters.AddWithValue("@Ref", actUnder);
                            await using var r = await descriptionCmd.ExecuteReaderAsync();
                            if (await r.ReadAsync())
                            {
                                var len = Convert.ToInt32(r["Len"]);
                                if (len > 0) adto.Description = r["Description"]?.ToString() ?? "";
                            }
                        }
                    }
                }
                // Has dashboard
                {
                    await using var cmd = new NpgsqlCommand("SELECT COUNT(*) FROM A_Dashboard WHERE lower(Reference)=lower(@Ref)", conn);
                    // For "Stock Check" the two dashboard checks look for references
                    // "Actionalytic_Stock_Check" and "Setup_Stock_Check", both case-insensitively.
                    cmd.Parameters.AddWithValue("@Ref", "Actionalytic_" + actUnder);
                    var cnt = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                    adto.HasDashboard = cnt > 0;
                }
                {
                    await using var cmd = new NpgsqlCommand("SELECT COUNT(*) FROM A_Dashboard WHERE lower(Reference)=lower(@Ref)", conn);
                    cmd.Parameters.AddWithValue("@Ref", "Setup_" + actUnder);
                    var cnt = Convert.ToInt32(await cmd.ExecuteScalarAsync());
                    adto.HasSetupDashboard = cnt > 0;
                }
                // Buttons — state as int context
                int st;
                // A blank state becomes 1, a non-numeric state such as "Running" also falls back
                // to 1, and "3" gives 3; this number selects which buttons show.
                if (!int.TryParse(string.IsNullOrEmpty(adto.State) ? "1" : adto.State, out st)) st = 1;
                {
                    // Only active buttons of type Actionalytic whose Context equals the space-free
                    // name are returned, and a null ContextID counts as state 1; a null class
                    // falls back to btn-primary.
                    await using var cmd = new NpgsqlCommand(@"SELECT ButtonID,
                         coalesce(ButtonTitle,'') AS ButtonTitle,
                         coalesce(Label,'')       AS Label,
                         coalesce(Icon,'')        AS Icon,
                         coalesce(class,'btn-primary') AS CssClass,
                         coalesce(URL,'')         AS Url,
                         coalesce(Batch,false)::int AS IsBatch
                  FROM   Button
                  WHERE  coalesce(Active,false) = true
                    AND  coalesce(Context,'') = @Context
                    AND  coalesce(ContextID,1) = @State
                    AND  ""type"" = 'Actionalytic'
                  ORDER BY coalesce(""order"",0)", conn);
                    cmd.Parameters.AddWithValue("@Context", act);
                    cmd.Parameters.AddWithValue("@State", st);
                    await using var r = await cmd.ExecuteReaderAsync();
                    // IsBatch is true when the integer cast yields "1", or when the value reads as
                    // "True".
                    while (await r.ReadAsync())
                        adto.Buttons.Add(new AdminMenuActionalyticButtonDto
                        {
                            ButtonId = Convert.ToInt32(r["ButtonID"]),
                            ButtonTitle = r["ButtonTitle"]?.ToString() ?? "",
                            Label = r["Label"]?.ToString() ?? "",
                            Icon = r["Icon"]?.ToString() ?? "",
                            CssClass = r["CssClass"]?.ToString() ?? "",
                            Url = r["Url"]?.ToString() ?? "",
                            IsBatch = r["IsBatch"]?.ToString() is "1" or "True"
                        });
                }
                // Video check
                if (!string.IsNullOrEmpty(wwwRoot))
                {
                    // For "Stock Check" this checks wwwRoot/Videos/Stock_Check.mp4; with a blank
                    // wwwRoot VideoExists keeps its default.
                    var videoPath = System.IO.Path.Combine(wwwRoot, "Videos", actUnder + ".mp4");
                    adto.VideoExists = System.IO.File.Exists(videoPath);
                }
                // Actionalytic is set only inside this branch, so a blank actionalytic leaves the
                // DTO property at its default.
                dto.Actionalytic = adto;
            }

            // ---- 5. DashboardParentId for circular-reference guard ---------
            if (!string.IsNullOrEmpty(recordId) && !string.IsNullOrEmpty(tableRef))
            {
                // Applies only when tableRef starts with DASHBOARD or equals CHART, ignoring case.
                if (tableRef.StartsWith("DASHBOARD", StringComparison.OrdinalIgnoreCase)
                    || tableRef.Equals("CHART", StringComparison.OrdinalIgnoreCase))
                {
                    {
                        // ItemID is compared as text, so recordId is passed as a string without
                        // parsing, and tableRef is matched as ItemType as given; LIMIT 1 takes the
                        // first matching row.
                        await using var cmd = new NpgsqlCommand("SELECT DashboardID FROM A_DashBoardItem WHERE ItemID::text=@ItemID AND ItemType=@ItemType LIMIT 1", conn);
                        cmd.Parameters.AddWithValue("@ItemID", recordId);
                        cmd.Parameters.AddWithValue("@ItemType", tableRef);
                        var v = await cmd.ExecuteScalarAsync();
                        // A null scalar means no row and DBNull means a null DashboardID; both
                        // leave DashboardParentId at its default.
                        if (v != null && v != DBNull.Value)
                            dto.DashboardParentId = Convert.ToInt64(v);
                    }
                }
            }

            return dto;
        }
    }
}
