using Npgsql;

namespace Persistence.Postgres;

/// <summary>Turns a failed bulk load (COPY) into one line for the user.</summary>
internal static class BulkCopyError
{
    public static string Describe(Exception ex) => ex is PostgresException pg
        ? "Loading into the database failed: " + pg.MessageText
          + (string.IsNullOrWhiteSpace(pg.Detail) ? "" : " (" + pg.Detail + ")")
          + (string.IsNullOrWhiteSpace(pg.Where) ? "" : " — " + pg.Where)
        : "Loading into the database failed: " + ex.Message;
}
