// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not run on Linux.
// It really protects and unprotects, per user: AES-GCM with a 256-bit key kept in the user's profile
// (created on first use, readable by the owner alone), the optional entropy bound as associated data.
// Only CurrentUser scope is offered, the one the Desktop uses.
using System.Text;

namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser = 0, LocalMachine = 1 }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static string KeyPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "dpapi-standin", "user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var aes = new AesGcm(UserKey(scope), TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize),
            blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] UserKey(DataProtectionScope scope)
    {
        if (scope != DataProtectionScope.CurrentUser) throw new PlatformNotSupportedException("Only CurrentUser scope is available.");
        if (!File.Exists(KeyPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            try
            {
                using var fs = new FileStream(KeyPath, options);
                fs.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(KeyPath)) { /* made by another process */ }
        }
        var key = File.ReadAllBytes(KeyPath);
        return key.Length == 32 ? key : throw new CryptographicException($"The key file {KeyPath} is not a 256-bit key.");
    }
}
