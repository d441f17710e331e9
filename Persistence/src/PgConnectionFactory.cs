using System.Data;
using Application.Dtos;
using Application.ServiceInterfaces;
using Npgsql;
using Microsoft.Extensions.Configuration;

namespace Persistence;

/// <summary>
/// Creates un-opened NpgsqlConnections for each query.
/// </summary>
public sealed class PgConnectionFactory
{
    private readonly string _cs;
    private readonly IRequestAuthor? _author;

    /// <summary>
    /// Without an author, connections carry no cv.user setting.
    /// </summary>
    public PgConnectionFactory(IConfiguration cfg) : this(cfg, null) { }

    public PgConnectionFactory(IConfiguration cfg, IRequestAuthor? author)
    {
        _cs     = cfg.GetConnectionString("PostgresConnection")
                  ?? throw new InvalidOperationException("ConnectionStrings:PostgresConnection is not configured.");
        _author = author;
    }

    /// <summary>Construct with an explicit connection string; no request author is attached,
    /// so cv.user is not set on the connections it creates.</summary>
    public static PgConnectionFactory ForConnectionString(string connectionString)
        => new(!string.IsNullOrWhiteSpace(connectionString)
                   ? connectionString
                   : throw new ArgumentException("A connection string is required.", nameof(connectionString)));

    /// <summary>
    /// Leaves _author null, so Create never attaches the cv.user handler.
    /// </summary>
    private PgConnectionFactory(string connectionString) => _cs = connectionString;

    /// <summary>
    /// Return an un-opened connection bound to a new NpgsqlConnection instance.
    /// Callers are responsible for opening/closing (typically via await using).
    /// When an author is known, cv.user is set to it each time the connection opens.
    /// </summary>
    public NpgsqlConnection Create()
    {
        var conn   = new NpgsqlConnection(_cs);
        // The author is read once here and captured, so later changes to Current do not affect
        // this connection.
        var author = _author?.Current;
        if (author != null)
            conn.StateChange += (_, e) =>
            {
                // StateChange fires on every transition. Only reaching Open sets cv.user, and it
                // runs again on each reopen.
                if (e.CurrentState != ConnectionState.Open) return;
                // With false as the third argument the setting lasts for the whole session, not
                // only the current transaction.
                using var cmd = new NpgsqlCommand("SELECT set_config('cv.user', $1, false)", conn);
                cmd.Parameters.Add(new NpgsqlParameter { Value = author });
                // This runs synchronously even when the connection is opened with OpenAsync.
                cmd.ExecuteNonQuery();
            };
        return conn;
    }
}
