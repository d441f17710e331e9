using System.Globalization;
using ExcelDataReader;

namespace Persistence.Mappings.UploadMappings;

/// <summary>Tells an .xlsx workbook from text by its first bytes, and reads a workbook's first sheet as a table.</summary>
internal static class SpreadsheetTableReader
{
    public enum Kind { Text, Xlsx, Unreadable }

    private static readonly byte[] Zip = [0x50, 0x4B, 0x03, 0x04];
    private static readonly byte[] Ole = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>
    /// Xlsx for a zip container, Unreadable for an OLE container (legacy .xls, or any password-protected
    /// workbook), Text otherwise. The stream (seekable) is left where it was.
    /// </summary>
    public static async Task<Kind> SniffAsync(Stream stream, string fileName, CancellationToken ct)
    {
        var start = stream.Position;
        var head = new byte[Ole.Length];
        var n = 0;
        int read;
        while (n < head.Length && (read = await stream.ReadAsync(head.AsMemory(n), ct)) > 0) n += read;
        stream.Position = start;
        if (n >= Zip.Length && head.AsSpan(0, Zip.Length).SequenceEqual(Zip)) return Kind.Xlsx;
        if (n == Ole.Length && head.AsSpan().SequenceEqual(Ole)) return Kind.Unreadable;
        return Kind.Text;
    }

    /// <summary>
    /// The first sheet: its first non-blank row as headers, every later non-blank row as data. Cells
    /// come back as invariant text (dates as yyyy-MM-dd, with the time when it is not midnight).
    /// </summary>
    public static Task<(List<string> headers, List<List<string>> rows, int totalDataRows, string note)> ReadAsync(
        Stream stream, CancellationToken ct, Action<int>? onRowRead = null)
    {
        // The reader looks up legacy code pages even for .xlsx on .NET.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var reader = ExcelReaderFactory.CreateOpenXmlReader(stream, new ExcelReaderConfiguration { LeaveOpen = true });
        List<string>? headers = null;
        var rows = new List<List<string>>();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            var cells = new List<string>(reader.FieldCount);
            for (var i = 0; i < reader.FieldCount; i++) cells.Add(CellText(reader.GetValue(i)));
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            if (headers is null)
            {
                // Trailing blank header cells are formatting, not columns.
                var width = cells.Count;
                while (width > 0 && string.IsNullOrWhiteSpace(cells[width - 1])) width--;
                headers = cells.GetRange(0, width);
                continue;
            }
            rows.Add(cells);
            if (onRowRead != null && rows.Count % 25000 == 0) onRowRead(rows.Count);
        }
        onRowRead?.Invoke(rows.Count);
        return Task.FromResult((headers ?? new List<string>(), rows, rows.Count, ""));
    }

    private static string CellText(object? value) => value switch
    {
        null => "",
        DateTime d => d.TimeOfDay == TimeSpan.Zero
            ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
