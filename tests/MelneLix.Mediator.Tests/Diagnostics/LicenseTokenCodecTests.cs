/*
 * Checks LicenseTokenCodec. A token made by EncryptToken must open only with the same 64-byte
 * signature and must fail on a changed or shortened token. Empty text or keys of the wrong length
 * give null. SealSession output is checked independently: the test recomputes its HMAC-SHA256 tag
 * and AES-CBC plaintext with keys it derives itself.
 */
using System.Security.Cryptography;
using System.Text;
using MelneLix.Mediator.Diagnostics.Licensing;

namespace MelneLix.Mediator.Tests.Diagnostics;

public class LicenseTokenCodecTests
{
    /// <summary>
    /// The bytes are deterministic, so Bytes(3, 9) gives 9, 10, 11. The byte cast wraps past 255.
    /// </summary>
    private static byte[] Bytes(int length, byte seed) => Enumerable.Range(0, length).Select(i => (byte)(seed + i)).ToArray();

    // The token ends in the Base64 of its blob; changing a character there changes the blob.
    private static string ChangeNearEnd(string token) =>
        token.Substring(0, token.Length - 6) + (token[token.Length - 6] == 'A' ? 'B' : 'A') + token.Substring(token.Length - 5);

    [Fact]
    public void Token_opens_with_its_own_signature_only()
    {
        var signature = Bytes(64, 1);
        var token = LicenseTokenCodec.EncryptToken("plan=team;seats=5", signature);

        Assert.Equal("plan=team;seats=5", LicenseTokenCodec.OpenToken(token, signature));
        // The same text under a signature differing in every byte must not open.
        Assert.Null(LicenseTokenCodec.OpenToken(token, Bytes(64, 2)));
        Assert.Null(LicenseTokenCodec.OpenToken(ChangeNearEnd(token), signature));
        // Cutting 8 characters off the end breaks the blob, and the codec must refuse it rather
        // than throw.
        Assert.Null(LicenseTokenCodec.OpenToken(token.Substring(0, token.Length - 8), signature));
    }

    [Fact]
    public void Empty_plaintext_or_a_signature_of_another_length_gives_null()
    {
        Assert.Null(LicenseTokenCodec.EncryptToken("", Bytes(64, 1)));
        // A 63-byte signature is rejected when encrypting, and a 65-byte one when opening.
        Assert.Null(LicenseTokenCodec.EncryptToken("x", Bytes(63, 1)));
        var token = LicenseTokenCodec.EncryptToken("x", Bytes(64, 1));
        Assert.Null(LicenseTokenCodec.OpenToken(token, Bytes(65, 1)));
    }

    [Fact]
    public void SealSession_gives_iv_whole_blocks_and_a_tag_that_verifies()
    {
        var key = Bytes(32, 9);
        var first = LicenseTokenCodec.SealSession("session-10", key);

        // 10 bytes of plaintext: 16 IV + one 16-byte block + 32 tag = 64 bytes, 88 Base64 characters.
        var blob = Convert.FromBase64String(first.Substring(first.Length - 88));
        // The blob is taken from the last 88 characters, which assumes the sealed data ends the
        // string whatever comes before it.
        Assert.Equal(64, blob.Length);
        // Sealing the same text twice gives different output, so each seal draws a fresh IV.
        Assert.NotEqual(first, LicenseTokenCodec.SealSession("session-10", key));

        // One HKDF-Expand output block: HMAC-SHA256, keyed with the session key, over the info
        // bytes followed by a counter byte of 1. It gives 32 bytes, used as the MAC key and the
        // AES key.
        byte[] Expand(string info)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(Encoding.UTF8.GetBytes(info).Append((byte)1).ToArray());
        }
        using (var mac = new HMACSHA256(Expand("mac-key")))
            Assert.Equal(blob.Skip(32), mac.ComputeHash(blob.Take(32).ToArray()));
        using var aes = Aes.Create();
        aes.Key = Expand("aes-key");
        // DecryptCbc removes PKCS7 padding by default, which here strips the 6 pad bytes that
        // follow the 10 bytes of text.
        var plain = aes.DecryptCbc(blob.Skip(16).Take(16).ToArray(), blob.Take(16).ToArray());
        Assert.Equal("session-10", Encoding.UTF8.GetString(plain));

        // A 31-byte key gives null instead of a sealed string.
        Assert.Null(LicenseTokenCodec.SealSession("session-10", Bytes(31, 9)));
    }
}
