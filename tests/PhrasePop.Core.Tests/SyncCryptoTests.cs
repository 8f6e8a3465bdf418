/*
 * Tests SyncCrypto. A blob encrypted under a password-derived key exposes its KDF settings, user
 * id and generation in a header that can be read without the key. It decrypts back to the same
 * payload, unknown keys included. Wrong keys, another user id, damaged blobs and bad KDF settings
 * throw.
 */
using System.Text;
using PhrasePop.Core.Cloud;

namespace PhrasePop.Core.Tests;

public class SyncCryptoTests
{
    /// <summary>
    /// Fresh KDF settings with 8192 KiB of memory and one iteration; 1024 KiB is rejected further
    /// down, so the memory value cannot go that low.
    /// </summary>
    private static readonly SyncKdf Kdf = SyncKdf.CreateNew() with { MemoryKiB = 8192, Iterations = 1 };
    private static readonly Guid User = Guid.NewGuid();

    private static SyncPayload Payload() => SyncPayload.FromUtf8(Encoding.UTF8.GetBytes(
        """{"snippets":[{"id":"a","title":"Gruß","text":"Hallo"}],"category_order":["Mail"],"future":{"x":1}}"""));

    [Fact]
    public void EncryptedPayloadDecryptsWithTheKeyDerivedFromTheHeader()
    {
        var generation = Guid.NewGuid();
        var blob = SyncCrypto.Encrypt(Payload(), SyncCrypto.DeriveKey("Passwort", Kdf), Kdf, User, generation);

        // The header is read without any key, which is how a caller gets the KDF settings needed
        // to derive the key.
        var (kdf, userId, gen) = SyncCrypto.ReadHeader(blob);
        Assert.Equal((Kdf, User, generation), (kdf, userId, gen));
        var decrypted = SyncCrypto.Decrypt(blob, SyncCrypto.DeriveKey("Passwort", kdf), userId);
        Assert.True(decrypted.ContentEquals(Payload()));
        Assert.True(decrypted.Extra!.ContainsKey("future"));
    }

    [Fact]
    public void WrongKeysAndDamagedBlobsAreRejected()
    {
        var key = SyncCrypto.DeriveKey("Passwort", Kdf);
        var blob = SyncCrypto.Encrypt(Payload(), key, Kdf, User, Guid.NewGuid());

        // In this test only a wrong password is expected to give SyncKeyWrongException; a
        // different user id counts as a format error.
        Assert.Throws<SyncKeyWrongException>(() => SyncCrypto.Decrypt(blob, SyncCrypto.DeriveKey("falsch", Kdf), User));
        Assert.Throws<SyncFormatException>(() => SyncCrypto.Decrypt(blob, key, Guid.NewGuid()));
        Assert.Throws<SyncFormatException>(() => SyncCrypto.ReadHeader("kein Blob"u8.ToArray()));
        // Cuts the blob to 6 bytes, plus the big-endian 16-bit value held in bytes 4 and 5, plus
        // 20. With a value of 100 that keeps 126 bytes.
        Assert.Throws<SyncFormatException>(() => SyncCrypto.Decrypt(blob[..(6 + (blob[4] << 8 | blob[5]) + 20)], key, User));
        // Salt must be valid Base64, and memory of 1024 KiB or a parallelism of 5 are rejected.
        Assert.Throws<SyncFormatException>(() => SyncCrypto.DeriveKey("Passwort", Kdf with { Salt = "kein base64!" }));
        Assert.Throws<SyncFormatException>(() => SyncCrypto.DeriveKey("Passwort", Kdf with { MemoryKiB = 1024 }));
        Assert.Throws<SyncFormatException>(() => SyncCrypto.DeriveKey("Passwort", Kdf with { Parallelism = 5 }));
    }
}
