using System.Data;
using System.IO.Compression;
using Application.RepositoryInterfaces;
using Dapper;
using Domain.Models;
using Npgsql;
using Persistence.Postgres;

namespace Persistence.Repository;

public sealed partial class FileIngestionRepository : IFileIngestionRepository
{
    /// <summary>
    /// Retrieves the filename for a given file id and locates the most recent file in any matching archive directory.
    /// Returns filename and latest matching filepath or null if none found.
    /// </summary>
    public async Task<(string baseName, string filepath)?> GetDecompressionFileInfoAsync(
        int id,
        CancellationToken ct = default)
    {
        await using var conn = _pg.Create();
        await conn.OpenAsync(ct);

        // 1) Get the base filename for this file id
        const string fileSql = "SELECT filename FROM filestore WHERE id = @id";

        var baseName = await conn.ExecuteScalarAsync<string>(
            new CommandDefinition(fileSql, new { id }, cancellationToken: ct));

        // A missing row or a blank filename returns null before any directory is searched.
        if (string.IsNullOrWhiteSpace(baseName))
            return null;

        // 2) Get all archive directories from settings
        var archiveDirs = await GetArchiveDirsAsync(conn, ct);

        // 3) Search in each archive directory for a matching file, choosing the latest by last write time
        foreach (var dir in archiveDirs)
        {
            if (!Directory.Exists(dir))
                continue;

            // Only this directory's files are ranked. The first directory in settings order with
            // any match wins, even if a later one holds a newer file. Matching is a
            // case-insensitive substring test.
            var latestFile = Directory
                .EnumerateFiles(dir)
                .Where(f => Path.GetFileName(f).Contains(baseName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();

            if (latestFile is not null)
            {
                // The first element is the matched file's own name, not the stored filename.
                return (Path.GetFileName(latestFile), latestFile);
            }
        }

        return null;
    }
}
