using System.Text;

namespace Service.Services.Csv;

/// <summary>
/// RFC 4180 reader: a quoted cell may hold the delimiter, line breaks and "" for a quote.
/// Records end at CRLF, LF or CR outside quotes; blank lines are skipped.
/// </summary>
public static class CsvReader
{
    public static IEnumerable<string[]> ReadRecords(TextReader reader, char delimiter)
    {
        var fields = new List<string>();
        var cell = new StringBuilder();
        var inQuotes = false;
        var quoted = false;   // the current record has a quoted cell, so it is never blank
        int c;
        while ((c = reader.Read()) != -1)
        {
            var ch = (char)c;
            if (inQuotes)
            {
                if (ch != '"') cell.Append(ch);
                else if (reader.Peek() == '"') { reader.Read(); cell.Append('"'); }
                else inQuotes = false;
            }
            else if (ch == '"')
            {
                inQuotes = true;
                quoted = true;
            }
            else if (ch == delimiter)
            {
                fields.Add(cell.ToString());
                cell.Clear();
            }
            else if (ch is '\r' or '\n')
            {
                if (ch == '\r' && reader.Peek() == '\n') reader.Read();
                if (fields.Count > 0 || cell.Length > 0 || quoted)
                {
                    fields.Add(cell.ToString());
                    yield return fields.ToArray();
                }
                fields.Clear();
                cell.Clear();
                quoted = false;
            }
            else cell.Append(ch);
        }
        if (fields.Count > 0 || cell.Length > 0 || quoted)
        {
            fields.Add(cell.ToString());
            yield return fields.ToArray();
        }
    }
}
