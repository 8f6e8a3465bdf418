/*
 * Encrypts and decrypts the account's sync payload with a key derived from a separate sync
 * password, producing a self-describing container. DeriveKey turns the password and Argon2id
 * parameters into a 32-byte key. Encrypt writes those parameters, the user id and a generation
 * into a plain header that is authenticated but not encrypted. A reader calls ReadHeader to get
 * the parameters, derives the key, and then calls Decrypt, which reparses the header, checks the
 * account binding, authenticates and decompresses. ParseHeader serves both read paths and enforces
 * the format rules.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;

namespace PhrasePop.Core.Cloud;

/// <summary>The sync password does not decrypt the blob.</summary>
public sealed class SyncKeyWrongException : Exception
{
    public SyncKeyWrongException()
    {
    }
}

/// <summary>The blob is not a readable sync container.</summary>
public sealed class SyncFormatException : Exception
{
    public SyncFormatException(string message) : base(message)
    {
    }
}

/// <summary>Argon2id parameters stored in the blob header.</summary>
public sealed record SyncKdf(
    [property: JsonPropertyName("salt")] string Salt,
    [property: JsonPropertyName("m")] int MemoryKiB,
    [property: JsonPropertyName("t")] int Iterations,
    [property: JsonPropertyName("p")] int Parallelism)
{
    /// <summary>Fresh parameters with a random 16-byte salt.</summary>
    public static SyncKdf CreateNew()
        => new(Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), 64 * 1024, 3, 1);
}

/// <summary>
/// Encrypted sync blob container. Layout: "PPS1" magic, 2-byte big-endian header length,
/// JSON header, 12-byte nonce, 16-byte tag, AES-256-GCM ciphertext of gzip(JSON payload); magic,
/// length and header together are the GCM AAD. The KDF parameters travel in the header. The
/// Argon2id implementation comes from the Konscious package.
/// </summary>
public static class SyncCrypto
{
    /// <summary>
    /// Four bytes at offset 0. Every later offset is computed from this length.
    /// </summary>
    private static readonly byte[] Magic = "PPS1"u8.ToArray();
    /// <summary>
    /// Caps the uncompressed JSON at 64 MiB. It is enforced both before encrypting and during
    /// decompression, so a small, highly compressed blob cannot expand without limit.
    /// </summary>
    private const int MaxPlainBytes = 64 * 1024 * 1024;

    /// <summary>Derives the 32-byte encryption key from the sync password (NFC-normalized UTF-8).
    /// Parameter bounds guard against DoS-sized values from a fabricated header.</summary>
    public static byte[] DeriveKey(string password, SyncKdf kdf)
    {
        // Allowed ranges are 8,192 to 262,144 KiB of memory, 1 to 10 passes and 1 to 4 lanes.
        // CreateNew's 65,536 KiB, 3 and 1 fall inside them. The check runs before any hashing
        // work.
        if (kdf.MemoryKiB is < 8 * 1024 or > 256 * 1024 || kdf.Iterations is < 1 or > 10 || kdf.Parallelism is < 1 or > 4)
        {
            throw new SyncFormatException("Ungueltige Schluesselparameter.");
        }

        byte[] salt;
        // Malformed base64 is reported as a format problem rather than as a raw FormatException.
        try { salt = Convert.FromBase64String(kdf.Salt); }
        catch (FormatException) { throw new SyncFormatException("Ungueltiges Salt."); }
        // Requires at least the 16 bytes that CreateNew generates.
        if (salt.Length < 16)
        {
            throw new SyncFormatException("Ungueltiges Salt.");
        }
        // NFC makes composed and decomposed forms of the same text, such as an accented letter
        // typed two ways, produce the same key on every device.
        var passwordBytes = Encoding.UTF8.GetBytes(password.Normalize(NormalizationForm.FormC));
        try
        {
            using var argon2 = new Argon2id(passwordBytes)
            {
                Salt = salt,
                MemorySize = kdf.MemoryKiB,
                Iterations = kdf.Iterations,
                DegreeOfParallelism = kdf.Parallelism,
            };
            return argon2.GetBytes(32);
        }
        finally
        {
            // The password bytes are wiped even if derivation throws. The returned key is left for
            // the caller to clear.
            CryptographicOperations.ZeroMemory(passwordBytes);
        }
    }

    /// <summary>Builds a complete blob.</summary>
    public static byte[] Encrypt(SyncPayload payload, byte[] key, SyncKdf kdf, Guid userId, Guid generation)
    {
        // The header is written in clear so that readers can derive the key before decrypting.
        var header = JsonSerializer.SerializeToUtf8Bytes(
            new Header(Version: 1, Kdf: "argon2id", Params: kdf, UserId: userId, Generation: generation, Algorithm: "aes-256-gcm"));
        var aad = new byte[Magic.Length + 2 + header.Length];
        Magic.CopyTo(aad, 0);
        // checked throws OverflowException for a header over 65,535 bytes, instead of writing a
        // truncated length that would shift every later offset.
        BinaryPrimitives.WriteUInt16BigEndian(aad.AsSpan(Magic.Length), checked((ushort)header.Length));
        header.CopyTo(aad, Magic.Length + 2);

        // The size limit applies to the raw JSON, before compression.
        var plaintext = payload.ToUtf8();
        if (plaintext.Length > MaxPlainBytes)
        {
            throw new SyncFormatException("Deine Daten sind zu groß für den Cloud-Sync.");
        }
        byte[] compressed;
        using (var memory = new MemoryStream())
        {
            // The gzip stream must be disposed before ToArray so its final block and trailer are
            // flushed. leaveOpen keeps the MemoryStream usable afterwards.
            using (var gzip = new System.IO.Compression.GZipStream(memory, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            {
                gzip.Write(plaintext);
            }
            compressed = memory.ToArray();
        }

        // A fresh random nonce for every blob, because the same key is reused across uploads.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var ciphertext = new byte[compressed.Length];
        // GCM output is as long as its input, so the ciphertext buffer matches the compressed
        // length.
        using (var gcm = new AesGcm(key, tag.Length))
        {
            gcm.Encrypt(nonce, compressed, ciphertext, tag, aad);
        }
        CryptographicOperations.ZeroMemory(compressed);

        // Example: a 100-byte header gives AAD at 0–105, nonce at 106–117, tag at 118–133, and
        // ciphertext from 134.
        var blob = new byte[aad.Length + nonce.Length + tag.Length + ciphertext.Length];
        aad.CopyTo(blob, 0);
        nonce.CopyTo(blob, aad.Length);
        tag.CopyTo(blob, aad.Length + nonce.Length);
        ciphertext.CopyTo(blob, aad.Length + nonce.Length + tag.Length);
        return blob;
    }

    /// <summary>Reads the unencrypted header so a client can derive the key before decrypting.</summary>
    public static (SyncKdf Params, Guid UserId, Guid Generation) ReadHeader(byte[] blob)
    {
        // No key is needed here. The header's integrity is only verified later, when Decrypt uses
        // it as AAD.
        var (header, _) = ParseHeader(blob);
        return (header.Params, header.UserId, header.Generation);
    }

    /// <summary>Decrypts a blob. A wrong key surfaces as SyncKeyWrongException; a blob bound to a
    /// different account or a damaged blob as SyncFormatException.</summary>
    public static SyncPayload Decrypt(byte[] blob, byte[] key, Guid expectedUserId)
    {
        var (header, headerEnd) = ParseHeader(blob);
        // Checked before decryption, so a blob from another account fails with a format error
        // rather than a wrong-key error.
        if (header.UserId != expectedUserId)
        {
            throw new SyncFormatException("Der Sync-Stand gehoert zu einem anderen Konto.");
        }
        // Requires at least the nonce and tag after the header. An empty ciphertext passes this
        // check.
        if (blob.Length < headerEnd + 12 + 16)
        {
            throw new SyncFormatException("Der Sync-Stand ist unvollstaendig.");
        }
        // These are the same bytes Encrypt used as AAD, so an altered header also fails
        // authentication.
        ReadOnlySpan<byte> aad = blob.AsSpan(0, headerEnd);
        ReadOnlySpan<byte> nonce = blob.AsSpan(headerEnd, 12);
        ReadOnlySpan<byte> tag = blob.AsSpan(headerEnd + 12, 16);
        var ciphertext = blob.AsSpan(headerEnd + nonce.Length + tag.Length);
        var compressed = new byte[ciphertext.Length];
        try
        {
            using (var gcm = new AesGcm(key, tag.Length))
            {
                gcm.Decrypt(nonce, ciphertext, tag, compressed, aad);
            }
        }
        catch (CryptographicException)
        {
            // A failed tag cannot tell a wrong password apart from altered bytes, so both are
            // reported as a wrong key.
            throw new SyncKeyWrongException();
        }
        try
        {
            using var gzip = new System.IO.Compression.GZipStream(new MemoryStream(compressed), System.IO.Compression.CompressionMode.Decompress);
            using var json = new MemoryStream();
            var buffer = new byte[81920];
            int read;
            while ((read = gzip.Read(buffer)) > 0)
            {
                // Counted while streaming, so decompression stops before passing 64 MiB instead of
                // inflating everything first.
                if (json.Length + read > MaxPlainBytes)
                {
                    throw new SyncFormatException("Der Sync-Stand ist zu gross.");
                }
                json.Write(buffer, 0, read);
            }
            return SyncPayload.FromUtf8(json.ToArray());
        }
        catch (Exception e) when (e is InvalidDataException or JsonException)
        {
            // A corrupt gzip stream or JSON payload after successful authentication is reported as
            // damage, not as a wrong key.
            throw new SyncFormatException("Der Sync-Stand ist beschaedigt.");
        }
        finally
        {
            // Clears the decrypted compressed bytes on every exit path.
            CryptographicOperations.ZeroMemory(compressed);
        }
    }

    private static (Header Header, int HeaderEnd) ParseHeader(byte[] blob)
    {
        // The magic and the 2-byte length must be present before anything else is read.
        if (blob.Length < Magic.Length + 2 || !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            throw new SyncFormatException("Kein PhrasePop-Sync-Stand.");
        }
        // Big-endian, so the bytes 0x01 0x2C give a header length of 300.
        var headerLength = BinaryPrimitives.ReadUInt16BigEndian(blob.AsSpan(Magic.Length));
        if (blob.Length < Magic.Length + 2 + headerLength)
        {
            throw new SyncFormatException("Der Sync-Stand ist unvollstaendig.");
        }
        Header? header;
        try
        {
            header = JsonSerializer.Deserialize<Header>(blob.AsSpan(Magic.Length + 2, headerLength));
        }
        catch (JsonException)
        {
            throw new SyncFormatException("Der Sync-Stand ist beschaedigt.");
        }
        // Rejects an unknown KDF or cipher, missing parameters and an empty generation. These
        // checks and the version check show the same update message.
        if (header is null || header.Kdf != "argon2id" || header.Algorithm != "aes-256-gcm" || header.Params is null || header.Generation == Guid.Empty)
        {
            throw new SyncFormatException("Unbekanntes Sync-Format - bitte PhrasePop aktualisieren.");
        }
        if (header.Version != 1)
        {
            throw new SyncFormatException("Unbekanntes Sync-Format - bitte PhrasePop aktualisieren.");
        }
        return (header, Magic.Length + 2 + headerLength);
    }

    /// <summary>
    /// The short JSON names are the stored format, so renaming them would make existing blobs
    /// unreadable.
    /// </summary>
    private sealed record Header(
        [property: JsonPropertyName("v")] int Version,
        [property: JsonPropertyName("kdf")] string Kdf,
        [property: JsonPropertyName("params")] SyncKdf Params,
        [property: JsonPropertyName("uid")] Guid UserId,
        [property: JsonPropertyName("gen")] Guid Generation,
        [property: JsonPropertyName("alg")] string Algorithm);
}
