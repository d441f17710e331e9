using System.Security.Cryptography;
using System.Text;

namespace GALLANIX.Desktop.Identity;

/// <summary>
/// File-based desktop identity: an anonymous install id plus a standing site token, both
/// persisted under the engineer's local profile. The token is DPAPI-protected to the
/// current Windows account so it is not exposed as plain text on disk.
/// </summary>
public sealed class DesktopInstallIdentity : IDesktopInstallIdentity
{
    private readonly string _dir;
    private readonly string _installIdPath;
    private readonly string _tokenPath;
    private readonly string _firstSeenPath;
    private readonly string _gracePath;
    private string? _installId;
    private readonly object _gate = new();

    /// <param name="baseDir">Where the files live; null is "ClearVisibility" under the local application data folder.</param>
    public DesktopInstallIdentity(string? baseDir = null)
    {
        _dir = baseDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ClearVisibility");
        _installIdPath = Path.Combine(_dir, "install-id.txt");
        _tokenPath = Path.Combine(_dir, "site-token.bin");
        _firstSeenPath = Path.Combine(_dir, "reg-first-seen.txt");
        _gracePath = Path.Combine(_dir, "reg-grace-accepted.txt");
    }

    public string InstallId
    {
        get
        {
            // After the first load the id is returned without taking the lock. The second check
            // under _gate stops two threads from each writing a fresh id.
            if (_installId is not null)
                return _installId;

            lock (_gate)
            {
                if (_installId is not null)
                    return _installId;

                if (File.Exists(_installIdPath))
                {
                    var existing = File.ReadAllText(_installIdPath).Trim();
                    // Contents that do not parse as a GUID are replaced below by a new id, so the
                    // install then reports a different id.
                    if (Guid.TryParse(existing, out _))
                        return _installId = existing;
                }

                Directory.CreateDirectory(_dir);
                var fresh = Guid.NewGuid().ToString();
                File.WriteAllText(_installIdPath, fresh);
                return _installId = fresh;
            }
        }
    }

    /// <summary>
    /// Counts a non-empty token file as registered. It does not check that the file decrypts.
    /// </summary>
    public bool IsRegistered => File.Exists(_tokenPath) && new FileInfo(_tokenPath).Length > 0;

    /// <summary>
    /// The token file's last write time. Rewriting or copying the file moves this value.
    /// </summary>
    public DateTime? RegisteredUtc =>
        IsRegistered ? File.GetLastWriteTimeUtc(_tokenPath) : null;

    public string? GetSiteToken()
    {
        lock (_gate)
        {
            if (!File.Exists(_tokenPath))
                return null;
            try
            {
                var enc = File.ReadAllBytes(_tokenPath);
                if (enc.Length == 0) return null;
                // CurrentUser scope: only the same Windows account can unprotect the file. Another
                // account, or the file copied to another machine, gets CryptographicException and
                // so null. Entropy is null here and in SetSiteToken, and the two must match.
                var plain = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }
    }

    public void SetSiteToken(string token)
    {
        // Null and empty throw. A whitespace-only token is accepted.
        ArgumentException.ThrowIfNullOrEmpty(token);
        lock (_gate)
        {
            Directory.CreateDirectory(_dir);
            var enc = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
            // Replaces any previous token in full.
            File.WriteAllBytes(_tokenPath, enc);
            // A fresh registration wipes its own grace clock, so the next offline lapse
            // starts a fresh one rather than inheriting this one's.
            TryDelete(_firstSeenPath);
            TryDelete(_gracePath);
        }
    }

    /// <summary>
    /// Removes only the token. The install id and the grace markers stay.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            if (File.Exists(_tokenPath))
                File.Delete(_tokenPath);
        }
    }

    /// <inheritdoc />
    public DateTime? RegistrationFirstSeenUtc
    {
        get
        {
            lock (_gate)
            {
                try
                {
                    if (!File.Exists(_firstSeenPath)) return null;
                    var text = File.ReadAllText(_firstSeenPath).Trim();
                    // Read back as UTC, matching the round-trip "o" text written below. Unparsable
                    // text reads as null.
                    return DateTime.TryParse(text, null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : null;
                }
                catch { return null; }
            }
        }
    }

    /// <inheritdoc />
    public void MarkRegistrationFirstSeen()
    {
        lock (_gate)
        {
            // Once per registration.
            if (File.Exists(_firstSeenPath)) return;
            try
            {
                Directory.CreateDirectory(_dir);
                File.WriteAllText(_firstSeenPath, DateTime.UtcNow.ToString("o"));
            }
            catch { /* the clock simply re-arms next time */ }
        }
    }

    /// <inheritdoc />
    public bool OfflineGraceAccepted
    {
        get
        {
            lock (_gate)
            {
                // Only the marker's existence matters here. The timestamp written into it is not
                // read.
                return File.Exists(_gracePath);
            }
        }
    }

    /// <inheritdoc />
    public void AcceptOfflineGrace()
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_dir);
                File.WriteAllText(_gracePath, DateTime.UtcNow.ToString("o"));
            }
            catch
            {
                // A write failure here re-arms the nag rather than hiding the state.
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // If the delete fails, the marker stays on disk.
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* a stale marker expires the grace at worst early, never late */ }
    }
}
