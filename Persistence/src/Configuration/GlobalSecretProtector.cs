using System.Security.Cryptography;
using System.Text;

namespace Persistence.Configuration;

/// <summary>
/// Protects secret global properties (names containing "secret") at rest with AES-GCM, the
/// property name bound as associated data. The 256-bit key lives in a file in the current
/// user's profile and is created on first use. Other names, and values not in protected
/// form, pass through unchanged.
/// </summary>
public static class GlobalSecretProtector
{
    private const string Prefix = "enc1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    /// <summary>Full path of the key file.</summary>
    public static string KeyPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "global-secrets", "key.bin");

    public static bool IsSecret(string name) => name.Contains("secret", StringComparison.OrdinalIgnoreCase);

    public static string Protect(string name, string value)
    {
        if (!IsSecret(name) || string.IsNullOrEmpty(value)) return value;
        var plain = Encoding.UTF8.GetBytes(value);
        var blob = new byte[NonceSize + TagSize + plain.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), Encoding.UTF8.GetBytes(name));
        return Prefix + Convert.ToBase64String(blob);
    }

    /// <summary>Throws <see cref="CryptographicException"/> when a protected value was not made with this key and name.</summary>
    public static string Unprotect(string name, string value)
    {
        if (string.IsNullOrEmpty(value) || !value.StartsWith(Prefix, StringComparison.Ordinal)) return value;
        var blob = Convert.FromBase64String(value[Prefix.Length..]);
        if (blob.Length < NonceSize + TagSize) throw new CryptographicException($"Global property '{name}' is not a valid protected value.");
        var plain = new byte[blob.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), plain, Encoding.UTF8.GetBytes(name));
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] LoadOrCreateKey()
    {
        if (File.Exists(KeyPath)) return ReadKey();
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using var fs = new FileStream(KeyPath, options);
            fs.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(KeyPath))
        {
            // Another process created it first.
            return ReadKey();
        }
    }

    private static byte[] ReadKey()
    {
        var key = File.ReadAllBytes(KeyPath);
        return key.Length == 32 ? key : throw new CryptographicException($"The key file {KeyPath} is not a 256-bit key.");
    }
}
