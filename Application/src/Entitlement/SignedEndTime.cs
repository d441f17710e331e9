using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Application.Entitlement;

/// <summary>The exact end time a signed document may carry: always written with a UTC offset or Z, held as UTC.</summary>
public static class SignedEndTime
{
    /// <summary>
    /// The offset must close the string as Z or ±hh:mm. A value with no offset, or written like
    /// +0100, is refused rather than read as local time.
    /// </summary>
    static readonly Regex HasOffset = new("(Z|[+-][0-9]{2}:[0-9]{2})$", RegexOptions.CultureInvariant);

    /// <summary>Reads an end time that states its offset; a value without one is refused.</summary>
    public static bool TryParse(string? value, out DateTimeOffset endsUtc)
    {
        endsUtc = default;
        var s = value?.Trim() ?? "";
        if (s.Length == 0 || !HasOffset.IsMatch(s))
            return false;
        if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return false;
        endsUtc = parsed.ToUniversalTime();
        return true;
    }

    /// <summary>
    /// Writes Z and seven fractional digits, a form TryParse reads back to the same instant.
    /// </summary>
    public static string ToWire(DateTimeOffset endsUtc) =>
        endsUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    public static string ForPeople(DateTimeOffset endsUtc) =>
        endsUtc.UtcDateTime.ToString("d MMM yyyy 'at' HH:mm 'UTC'", CultureInfo.InvariantCulture);

    /// <summary>Whether a stored base64 payload's end time has passed. No end time, or an unreadable
    /// document, is not ended; an end time that can't be read counts as ended.</summary>
    public static bool StoredLicenceEnded(string? docB64, DateTimeOffset nowUtc)
    {
        string? raw;
        try
        {
            if (string.IsNullOrWhiteSpace(docB64))
                return false;
            using var doc = JsonDocument.Parse(Convert.FromBase64String(docB64.Trim()));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("expiresUtc", out var v)
                || v.ValueKind == JsonValueKind.Null)
                return false;
            // A non-string value is passed on as its raw JSON text. That has no offset, so
            // TryParse refuses it and the licence counts as ended.
            raw = v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        // Unlike the bare "no end time" case, a present but unreadable end time ends the licence.
        return !TryParse(raw, out var endsUtc) || nowUtc >= endsUtc;
    }

    /// <summary>The positive lease length in days a stored base64 payload carries, or null.</summary>
    public static int? StoredLeaseDays(string? docB64)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(docB64))
                return null;
            using var doc = JsonDocument.Parse(Convert.FromBase64String(docB64.Trim()));
            var root = doc.RootElement;
            // Zero, negative, fractional or out-of-int-range values all give null.
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("leaseDays", out var v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var days)
                && days > 0
                    ? days
                    : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }
}
