using System.Text;

namespace Persistence.Mappings.UploadMappings;

/// <summary>
/// Opens an uploaded text file in the encoding it was written in: a byte-order mark wins; otherwise
/// UTF-8 when the start of the file is valid UTF-8, else Windows-1252 (the usual spreadsheet export).
/// </summary>
internal static class TextEncodingDetector
{
    private const int SampleBytes = 64 * 1024;

    /// <summary>
    /// A reader positioned at the start of <paramref name="stream"/> (which must be seekable) and a note
    /// naming the encoding when it is not UTF-8, else "".
    /// </summary>
    public static async Task<(StreamReader reader, string note)> OpenTextAsync(Stream stream, CancellationToken ct)
    {
        var start = stream.Position;
        var buf = new byte[SampleBytes];
        var n = 0;
        int read;
        while (n < buf.Length && (read = await stream.ReadAsync(buf.AsMemory(n), ct)) > 0) n += read;
        stream.Position = start;

        // A BOM is honoured by the reader itself.
        var hasBom = n >= 2 && ((buf[0] == 0xFF && buf[1] == 0xFE) || (buf[0] == 0xFE && buf[1] == 0xFF))
                     || n >= 3 && buf[0] == 0xEF && buf[1] == 0xBB && buf[2] == 0xBF;
        if (hasBom || IsUtf8(buf, n))
            return (new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true), "");

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var legacy = Encoding.GetEncoding(1252);
        return (new StreamReader(stream, legacy, detectEncodingFromByteOrderMarks: false), legacy.WebName);
    }

    /// <summary>" The file was read as … text." for a non-UTF-8 note, "" otherwise.</summary>
    public static string DescribeSuffix(string? note) =>
        string.IsNullOrWhiteSpace(note) ? "" : $" The file was read as {note} text (it is not UTF-8).";

    private static bool IsUtf8(byte[] buf, int n)
    {
        // flush: false holds back a sequence cut off at the end of the sample instead of failing it.
        var decoder = new UTF8Encoding(false, throwOnInvalidBytes: true).GetDecoder();
        try { decoder.GetCharCount(buf, 0, n, flush: false); return true; }
        catch (DecoderFallbackException) { return false; }
    }
}
