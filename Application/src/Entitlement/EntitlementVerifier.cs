using System.Security.Cryptography;
using System.Text.Json;

namespace Application.Entitlement;

/// <summary>Outcome of checking one entitlement document against a signing key.</summary>
public sealed class EntitlementVerifyResult
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    public EntitlementPayload? Payload { get; init; }
    /// <summary>The signed payload, base64 exactly as it came.</summary>
    public string PayloadB64 { get; init; } = "";
    /// <summary>The signature, base64 exactly as it came.</summary>
    public string SigB64 { get; init; } = "";
    /// <summary>True when the document's period or end time has passed. Only ever true with <c>acceptEnded</c> set; otherwise an ended document fails.</summary>
    public bool Ended { get; init; }

    public static EntitlementVerifyResult Fail(string error) => new() { Ok = false, Error = error };
}

/// <summary>
/// Validates a signed <c>{ payload, sig }</c> envelope against a public key:
/// verify the ECDSA SHA-256 signature over the raw payload bytes, deserialize,
/// then check the expected site and expiry.
/// </summary>
public static class EntitlementVerifier
{
    static readonly JsonSerializerOptions J = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Checks run in a fixed order and the first failure is returned: envelope, base64, signature,
    /// payload, site, period end, signed end time. The payload's fields are read only after the
    /// signature holds.
    /// </summary>
    public static EntitlementVerifyResult Verify(string envelopeJson, string publicKeyPem, string expectedSiteRef, DateOnly today, DateTimeOffset? nowUtc = null, bool acceptEnded = false)
    {
        if (string.IsNullOrWhiteSpace(envelopeJson))
            return EntitlementVerifyResult.Fail("Paste a licence document first.");
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            return EntitlementVerifyResult.Fail("This build has no signing key — entitlement activation is unavailable.");

        string payloadB64;
        string sigB64;
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson);
            // A non-object root or a non-string payload or sig throws here and is reported as an
            // invalid document by the catch below.
            payloadB64 = doc.RootElement.TryGetProperty("payload", out var p) ? p.GetString() ?? "" : "";
            sigB64 = doc.RootElement.TryGetProperty("sig", out var s) ? s.GetString() ?? "" : "";
        }
        catch
        {
            return EntitlementVerifyResult.Fail("That isn't a valid entitlement document (expected a { payload, sig } object).");
        }
        if (payloadB64.Length == 0 || sigB64.Length == 0)
            return EntitlementVerifyResult.Fail("The document is missing its payload or signature.");

        byte[] payloadBytes, sigBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(payloadB64);
            sigBytes = Convert.FromBase64String(sigB64);
        }
        catch
        {
            return EntitlementVerifyResult.Fail("The document's payload or signature is not valid base64.");
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem.AsSpan());
            // The signature covers the decoded payload bytes, not the base64 text. This overload
            // expects the fixed-width IEEE P1363 signature form, so a DER-encoded signature fails
            // here.
            if (!ecdsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256))
                return EntitlementVerifyResult.Fail("Signature does not match — this document was not issued by PrideTor, or it has been altered.");
        }
        catch (Exception ex)
        {
            // Also catches a PEM that is malformed or is not an EC key.
            return EntitlementVerifyResult.Fail("Could not verify the signature: " + ex.Message);
        }

        EntitlementPayload? payload;
        try { payload = JsonSerializer.Deserialize<EntitlementPayload>(payloadBytes, J); }
        catch { return EntitlementVerifyResult.Fail("The document's payload could not be read."); }
        if (payload == null)
            return EntitlementVerifyResult.Fail("The document's payload is empty.");

        // Site references are compared trimmed and ignoring case.
        if (!string.Equals((payload.SiteRef ?? "").Trim(), (expectedSiteRef ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return EntitlementVerifyResult.Fail($"This document is for site \"{payload.SiteRef}\", not this site (\"{expectedSiteRef}\").");

        // Period-end plus grace, then the exact signed end time. With acceptEnded an ended
        // document still verifies but is marked Ended.
        var ended = false;
        // A PeriodEnd that can't be parsed skips this check rather than failing. An unreadable
        // ExpiresUtc, by contrast, fails even with acceptEnded.
        if (!string.IsNullOrWhiteSpace(payload.PeriodEnd) && DateOnly.TryParse(payload.PeriodEnd, out var end))
        {
            // Negative grace counts as 0. With period end on day D and GraceDays 3, the document
            // holds through D+3 and fails on D+4.
            var cutoff = end.AddDays(Math.Max(0, payload.GraceDays));
            if (today > cutoff)
            {
                if (!acceptEnded) return EntitlementVerifyResult.Fail($"This document expired on {cutoff:yyyy-MM-dd}.");
                ended = true;
            }
        }
        if (!string.IsNullOrWhiteSpace(payload.ExpiresUtc))
        {
            if (!SignedEndTime.TryParse(payload.ExpiresUtc, out var endsUtc))
                return EntitlementVerifyResult.Fail("This licence's end time can't be read.");

            // The end instant itself counts as ended. The day cut-off above still counts on its
            // own day.
            if ((nowUtc ?? DateTimeOffset.UtcNow) >= endsUtc)
            {
                if (!acceptEnded) return EntitlementVerifyResult.Fail("This licence ended on " + SignedEndTime.ForPeople(endsUtc) + ".");
                ended = true;
            }
        }

        return new EntitlementVerifyResult { Ok = true, Payload = payload, PayloadB64 = payloadB64, SigB64 = sigB64, Ended = ended };
    }
}
