// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which this machine
// lacks. It encrypts for real with AES-GCM under a random 32-byte key kept per user in a file only
// that user can read; the optional entropy is the associated data. Compiled only off Windows.
#pragma warning disable CA1416 // compiled only off Windows

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> _key = new(LoadOrCreateKey);

    /// <summary>Layout: 12-byte nonce, 16-byte tag, ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var gcm = new AesGcm(_key.Value, TagSize);
        gcm.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    /// <summary>Throws CryptographicException for data it cannot open.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("Die Daten sind zu kurz.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var gcm = new AesGcm(_key.Value, TagSize);
        gcm.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>Reads the user's key, or makes it on first use with read and write for the owner only.</summary>
    private static byte[] LoadOrCreateKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "PhrasePop");
        var path = Path.Combine(folder, "dpapi-stand-in.key");
        Directory.CreateDirectory(folder);
        try
        {
            var key = RandomNumberGenerator.GetBytes(32);
            using var file = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
            file.Write(key);
            return key;
        }
        catch (IOException) when (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }
    }
}
