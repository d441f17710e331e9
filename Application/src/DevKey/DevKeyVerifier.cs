/*
 * Checks a pasted dev key, a JSON envelope holding a base64 "payload" and "sig", against an ECDSA
 * public key given as PEM, then reads the payload and matches its site and user to the caller.
 * Verify stops at the first failing step and returns its message; on success it returns the parsed
 * payload with both original base64 strings. CheckApply takes a payload that has passed Verify and
 * decides from its nonce and end time whether it may be applied at the given moment.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Application.Entitlement;

namespace Application.DevKey;

public sealed record DevKeyApplyCheck(string? Refusal, DateTimeOffset? EndsUtc)
{
    /// <summary>
    /// Only Refusal decides Ok; EndsUtc can still be set on a refusal, as for an expired key, so
    /// the end time can be shown.
    /// </summary>
    public bool Ok => Refusal == null;
}

public sealed class DevKeyVerifyResult
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    public string PayloadB64 { get; init; } = "";
    public string SigB64 { get; init; } = "";
    public DevKeyPayload? Payload { get; init; }
    /// <summary>
    /// A failed result keeps Payload null and both base64 strings empty.
    /// </summary>
    public static DevKeyVerifyResult Fail(string error) => new() { Ok = false, Error = error };
}

public static class DevKeyVerifier
{
    public static DevKeyVerifyResult Verify(string envelopeJson, string publicKeyPem,
                                            string expectedSiteRef, string callerAuthUser)
    {
        if (string.IsNullOrWhiteSpace(envelopeJson))
            return DevKeyVerifyResult.Fail("Paste a dev key first.");
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            return DevKeyVerifyResult.Fail("This build has no signing key — dev-key activation is unavailable.");

        string payloadB64, sigB64;
        try
        {
            using var doc = JsonDocument.Parse(envelopeJson);
            // A missing property or a JSON null becomes an empty string and is caught by the
            // length check below, while a non-string value makes GetString throw into the catch.
            payloadB64 = doc.RootElement.TryGetProperty("payload", out var p) ? p.GetString() ?? "" : "";
            sigB64 = doc.RootElement.TryGetProperty("sig", out var s) ? s.GetString() ?? "" : "";
        }
        catch
        {
            return DevKeyVerifyResult.Fail("That isn't a valid dev key (expected a { payload, sig } object).");
        }
        if (payloadB64.Length == 0 || sigB64.Length == 0)
            return DevKeyVerifyResult.Fail("The dev key is missing its payload or signature.");

        byte[] payloadBytes, sigBytes;
        try
        {
            payloadBytes = Convert.FromBase64String(payloadB64);
            sigBytes = Convert.FromBase64String(sigB64);
        }
        catch { return DevKeyVerifyResult.Fail("The dev key's payload or signature is not valid base64."); }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem.AsSpan());
            // The signature is checked over the decoded payload bytes before any field is read,
            // and VerifyData hashes them with SHA-256 and by default expects the fixed-length r||s
            // signature form.
            if (!ecdsa.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256))
                return DevKeyVerifyResult.Fail("Signature does not match — this dev key was not issued by PrideTor, or it has been altered.");
        }
        catch (Exception ex) { return DevKeyVerifyResult.Fail("Could not verify the signature: " + ex.Message); }

        DevKeyPayload? payload;
        // J uses the web defaults, so property names match case-insensitively.
        try { payload = JsonSerializer.Deserialize<DevKeyPayload>(payloadBytes, J); }
        catch { return DevKeyVerifyResult.Fail("The dev key's payload could not be read."); }
        if (payload == null) return DevKeyVerifyResult.Fail("The dev key's payload is empty.");

        // Both sides are trimmed and compared ignoring case, so " Site-A " matches "site-a".
        if (!string.Equals((payload.SiteRef ?? "").Trim(), (expectedSiteRef ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return DevKeyVerifyResult.Fail($"This dev key is for site \"{payload.SiteRef}\", not this site (\"{expectedSiteRef}\").");
        if (!string.Equals((payload.AuthUser ?? "").Trim(), (callerAuthUser ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            return DevKeyVerifyResult.Fail($"This dev key was issued for \"{payload.AuthUser}\", not you (\"{callerAuthUser}\").");

        return new DevKeyVerifyResult { Ok = true, Payload = payload, PayloadB64 = payloadB64, SigB64 = sigB64 };
    }

    /// <summary>Decide whether a verified dev key may be applied right now.</summary>
    public static DevKeyApplyCheck CheckApply(DevKeyPayload payload, DateTimeOffset nowUtc)
    {
        // Any non-blank nonce counts as single use; its value is not checked here.
        var singleUse = !string.IsNullOrWhiteSpace(payload.Nonce);
        var exp = payload.ExpiresUtc?.Trim() ?? "";

        if (exp.Length == 0)
        {
            // A key with no end time is refused outright unless it also carries a nonce.
            if (singleUse) return new DevKeyApplyCheck(null, null);
            return new DevKeyApplyCheck(
                "This dev key is an older kind with no end time, so it could be applied " +
                "again and again, and it is no longer accepted. Ask for a new key.", null);
        }

        // An end time that can't be parsed is refused with no EndsUtc.
        if (!SignedEndTime.TryParse(exp, out var endsUtc))
            return new DevKeyApplyCheck("This dev key's end time can't be read. Ask for a new key.", null);

        // Reaching the end exactly counts as ended: with an end of 12:00 and now at 12:00, the key
        // is refused.
        if (nowUtc >= endsUtc)
            return new DevKeyApplyCheck(
                "This dev key ended on " + SignedEndTime.ForPeople(endsUtc) +
                ". A key works only until the time it was made for. Ask for a new key.", endsUtc);

        // Once an end time is present, the nonce plays no part in the decision.
        return new DevKeyApplyCheck(null, endsUtc);
    }

    private static readonly JsonSerializerOptions J =
        new(JsonSerializerDefaults.Web);
}
