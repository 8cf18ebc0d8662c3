/*
 * Wraps a text payload into an encrypted, authenticated string and opens it again. It is keyed by
 * a 64-byte token signature or, for sessions, a 32-byte session key. EncryptToken derives separate
 * AES and HMAC keys from the signature, using the random IV as salt. It encrypts with AES-256-CBC,
 * tags IV plus ciphertext with HMAC-SHA256, and appends the Base64 blob to a string returned by
 * SecretDecryptor.DecryptText. OpenToken reverses this: HasPrefix gates the input, ReadIv pulls
 * out the IV first because key derivation needs it, and DecryptPayload checks the tag before
 * decrypting. SealSession hands off to SessionSealer, and every entry point returns null instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MelneLix.Mediator.Diagnostics.Sealing;

namespace MelneLix.Mediator.Diagnostics.Licensing
{
    internal static class LicenseTokenCodec
    {
        internal const string TokenPrefix = "DSPM3:";
        private const int IV_SIZE = 16;
        private const int TAG_SIZE = 32;
        /// <summary>
        /// In this class it is set only by SealSession on failure, to the exception type name, a
        /// string from SecretDecryptor.DecryptText and the message; volatile makes the latest write
        /// visible to readers on other threads.
        /// </summary>
        internal static volatile string LastError;

        /// <summary>
        /// HKDF with SHA-256 limited to one output block. Extract computes HMAC(salt, ikm) as the
        /// pseudorandom key, and expand computes HMAC(prk, info followed by 0x01), so the result is
        /// always 32 bytes, exactly an AES-256 key.
        /// </summary>
        private static byte[] DeriveKey(byte[] salt, byte[] ikm, byte[] info)
        {
            byte[] _extractKey;
            using (var _extract = new HMACSHA256(salt))
            {
                _extractKey = _extract.ComputeHash(ikm);
            }

            byte[] _expandInput = new byte[info.Length + 1];
            Array.Copy(info, 0, _expandInput, 0, info.Length);
            // The trailing counter byte 0x01 marks the first and only expand block.
            _expandInput[info.Length] = 0x01;

            byte[] _derivedKey;
            using (var _expand = new HMACSHA256(_extractKey))
            {
                _derivedKey = _expand.ComputeHash(_expandInput);
            }

            // Only the intermediates are wiped here; the caller owns the returned key and must
            // clear it.
            Array.Clear(_extractKey, 0, _extractKey.Length);
            Array.Clear(_expandInput, 0, _expandInput.Length);
            return _derivedKey;
        }

        internal static string EncryptToken(string plaintext, byte[] tokenSignature)
        {
            // The signature must be exactly 64 bytes; empty plaintext, a null signature or a wrong
            // length returns null instead of throwing.
            if (string.IsNullOrEmpty(plaintext) || tokenSignature == null || tokenSignature.Length != 64)
                return null;

            byte[] _encKey = null;
            byte[] _macKey = null;
            try
            {
                byte[] _plaintextBytes = Encoding.UTF8.GetBytes(plaintext);

                // Generate a random 16-byte IV.
                byte[] _iv;
                using (Aes _ivGen = Aes.Create())
                {
                    _ivGen.GenerateIV();
                    _iv = _ivGen.IV;
                }

                // Derive separate AES and MAC subkeys from the token signature using HKDF
                // with the random IV as salt, so the raw signature is never used directly
                // for both encryption and authentication.
                _encKey = DeriveKey(_iv, tokenSignature, AesKeyInfo);
                _macKey = DeriveKey(_iv, tokenSignature, MacKeyInfo);

                // AES-256-CBC encrypt with the fresh random IV.
                byte[] _ciphertext;
                using (Aes _aes = Aes.Create())
                {
                    // KeySize is set before Key, and the 32-byte derived key matches the 256-bit
                    // size.
                    _aes.KeySize  = 256;
                    _aes.Key      = _encKey;
                    _aes.Mode     = CipherMode.CBC;
                    _aes.Padding  = PaddingMode.PKCS7;
                    _aes.IV       = _iv;

                    using (ICryptoTransform _enc = _aes.CreateEncryptor())
                    using (MemoryStream _ms = new MemoryStream())
                    {
                        using (CryptoStream _cs = new CryptoStream(_ms, _enc, CryptoStreamMode.Write))
                        {
                            _cs.Write(_plaintextBytes, 0, _plaintextBytes.Length);
                        }
                        // The ciphertext is read only after the CryptoStream is disposed, because
                        // disposal flushes the final PKCS7-padded block; reading earlier would
                        // lose that block.
                        _ciphertext = _ms.ToArray();
                    }
                }

                // HMAC-SHA256 over IV (16 bytes) + ciphertext, keyed with the dedicated MAC subkey.
                byte[] _tag;
                using (HMACSHA256 _hmac = new HMACSHA256(_macKey))
                {
                    // The IV goes in first and the ciphertext last, the same order DecryptPayload
                    // uses to recompute the tag; changing the order on one side alone makes every
                    // tag check fail.
                    _hmac.TransformBlock(_iv, 0, _iv.Length, null, 0);
                    _hmac.TransformFinalBlock(_ciphertext, 0, _ciphertext.Length);
                    _tag = _hmac.Hash;
                }

                // IV(16) + Ciphertext + Tag(32)
                byte[] _blob = new byte[IV_SIZE + _ciphertext.Length + TAG_SIZE];
                // Example: a 5-byte plaintext pads to 16 bytes of ciphertext, giving a blob of 16
                // + 16 + 32 = 64 bytes. That is the smallest blob possible, and the floor ReadIv
                // and DecryptPayload enforce.
                Array.Copy(_iv,        0, _blob, 0,                    IV_SIZE);
                Array.Copy(_ciphertext, 0, _blob, IV_SIZE,             _ciphertext.Length);
                Array.Copy(_tag,        0, _blob, IV_SIZE + _ciphertext.Length, TAG_SIZE);

                // The reading side skips as many characters as its own SecretDecryptor.DecryptText
                // result has before Base64 decoding, so the two strings must have equal length for
                // the blob to line up.
                return SecretDecryptor.DecryptText(new byte[] { 0x9, 0xbf, 0x69, 0xa7, 0x2e, 0x29, 0x60, 0x2d, 0x6b, 0x62, 0xca, 0x3e, 0xc3, 0x25, 0xb, 0xc2, 0x6f, 0x9, 0x9c, 0x94, 0x44, 0xfc, 0x1f, 0x91, 0x87, 0x5e, 0x5b, 0xcd, 0x9d, 0x1b, 0xb6, 0x22, 0xf6, 0x43, 0xfc, 0xb9, 0x4, 0xcc, 0x24, 0x12, 0x1c, 0x25, 0x53, 0xd5, 0x94, 0x8a, 0x85, 0x2f }, 0) + Convert.ToBase64String(_blob);
            }
            catch
            {
                // Any exception, from key derivation, encryption or encoding, becomes null, and
                // the finally block still wipes both derived keys.
                return null;
            }
            finally
            {
                if (_encKey != null) Array.Clear(_encKey, 0, _encKey.Length);
                if (_macKey != null) Array.Clear(_macKey, 0, _macKey.Length);
            }
        }

        /// <summary>
        /// Returns the plaintext, or null when the prefix check fails, the signature is not 64
        /// bytes, the Base64 or blob size is bad, the tag does not match or decryption fails.
        /// </summary>
        internal static string OpenToken(string payload, byte[] tokenSignature)
        {
            if (string.IsNullOrEmpty(payload) || !HasPrefix(payload))
                return null;

            if (tokenSignature == null || tokenSignature.Length != 64)
                return null;

            // The IV must be read before decryption because it is the HKDF salt; neither subkey
            // can be derived without it.
            byte[] _iv = ReadIv(payload);
            if (_iv == null)
                return null;

            byte[] _encKey = DeriveKey(_iv, tokenSignature, AesKeyInfo);
            byte[] _macKey = DeriveKey(_iv, tokenSignature, MacKeyInfo);

            try
            {
                // DecryptPayload decodes the payload again on its own and catches its own
                // exceptions, while this finally block wipes both keys on every path.
                return DecryptPayload(payload, _encKey, _macKey);
            }
            finally
            {
                Array.Clear(_encKey, 0, _encKey.Length);
                Array.Clear(_macKey, 0, _macKey.Length);
            }
        }

        /// <summary>
        /// Requires a 32-byte session key. Unlike EncryptToken, which discards exceptions silently,
        /// a failure here is recorded in LastError before null is returned.
        /// </summary>
        internal static string SealSession(string plaintext, byte[] sessionKey)
        {
            if (string.IsNullOrEmpty(plaintext) || sessionKey == null || sessionKey.Length != 32)
                return null;

            try
            {
                byte[] _plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
                byte[] _sealed         = SessionSealer.Seal(_plaintextBytes, sessionKey);
                return SecretDecryptor.DecryptText(new byte[] { 0xd8, 0xa6, 0xd9, 0x51, 0x3e, 0xbf, 0x90, 0x4d, 0xf0, 0x1, 0x5a, 0x9a, 0xa1, 0xb1, 0xce, 0xb9, 0x20, 0x41, 0xb6, 0x10, 0x8b, 0x75, 0x4e, 0x45, 0xee, 0x56, 0xb, 0x5c, 0xfd, 0x6b, 0x51, 0x42, 0xce, 0xb1, 0x3c, 0x20, 0x2a, 0x8e, 0x45, 0x10, 0x9c, 0x5a, 0xf2, 0xd9, 0x66, 0x66, 0xd8, 0x83 }, 1) + Convert.ToBase64String(_sealed);
            }
            catch (Exception ex)
            {
                LastError = ex.GetType().FullName + SecretDecryptor.DecryptText(new byte[] { 0x9a, 0x61, 0xb0, 0x45, 0xbf, 0xbf, 0x47, 0xc5, 0xfb, 0xd7, 0xc6, 0xdc, 0x76, 0x1f, 0x28, 0x6c, 0xa1, 0xae, 0x7a, 0xb, 0x85, 0x40, 0x9a, 0xc6, 0x3b, 0x84, 0x2d, 0x43, 0x88, 0x3b, 0x87, 0x95, 0xef, 0x1a, 0xff, 0x7b, 0xcf, 0xe3, 0x51, 0x7f, 0x7b, 0xe, 0xa6, 0xb2, 0xf3, 0x42, 0x43, 0x7 }, 2) + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Skips the length of a string from SecretDecryptor.DecryptText, Base64-decodes the rest
        /// and returns a copy of the first 16 bytes; bad Base64 or a blob under 64 bytes gives
        /// null.
        /// </summary>
        private static byte[] ReadIv(string payload)
        {
            try
            {
                byte[] _blob = Convert.FromBase64String(payload.Substring(SecretDecryptor.DecryptText(new byte[] { 0xda, 0x20, 0xe3, 0xbb, 0xbb, 0xed, 0xae, 0x90, 0x4c, 0x79, 0xf5, 0x17, 0xe1, 0xa8, 0xe4, 0x8e, 0x58, 0x38, 0xe6, 0xc8, 0x32, 0xc4, 0xc0, 0x39, 0x7d, 0x29, 0x15, 0x7c, 0xd4, 0x31, 0xc3, 0x7c, 0x67, 0x6b, 0x96, 0x7c, 0xed, 0xf5, 0x8b, 0x82, 0x2e, 0x91, 0x9d, 0x93, 0x8d, 0x21, 0x15, 0xf7 }, 3).Length));
                if (_blob.Length < 64)
                    return null;

                byte[] _iv = new byte[IV_SIZE];
                Array.Copy(_blob, 0, _iv, 0, IV_SIZE);
                return _iv;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Splits the blob into IV, ciphertext and tag, recomputes the tag with macKey, and
        /// decrypts with encKey only when the tags match; every failure returns null.
        /// </summary>
        private static string DecryptPayload(string payload, byte[] encKey, byte[] macKey)
        {
            try
            {
                byte[] _blob;
                try
                {
                    _blob = Convert.FromBase64String(payload.Substring(SecretDecryptor.DecryptText(new byte[] { 0xe, 0x4c, 0xf7, 0x1, 0x27, 0x8, 0x71, 0xf6, 0x91, 0xe1, 0xdb, 0x58, 0x20, 0x78, 0x95, 0x94, 0x9a, 0x93, 0x8e, 0xf, 0x58, 0x31, 0x7b, 0xf9, 0x81, 0x4, 0x69, 0x88, 0xae, 0x4c, 0x3c, 0x8f, 0xff, 0xb1, 0x8a, 0x40, 0x34, 0x35, 0x27, 0x1a, 0xeb, 0xe4, 0xcd, 0x21, 0x3, 0x84, 0xfd, 0x3d }, 4).Length));
                }
                catch (FormatException)
                {
                    return null;
                }

                if (_blob.Length < 64)
                    return null;

                // With the 64-byte floor this is at least 16; for example, an 80-byte blob leaves
                // 80 - 16 - 32 = 32 bytes. A length that is not a multiple of 16 makes decryption
                // throw, and the outer catch turns that into null.
                int _cipherLen = _blob.Length - IV_SIZE - TAG_SIZE;

                byte[] _iv = new byte[IV_SIZE];
                Array.Copy(_blob, 0, _iv, 0, IV_SIZE);

                byte[] _ciphertext = new byte[_cipherLen];
                Array.Copy(_blob, IV_SIZE, _ciphertext, 0, _cipherLen);

                byte[] _receivedTag = new byte[TAG_SIZE];
                Array.Copy(_blob, IV_SIZE + _cipherLen, _receivedTag, 0, TAG_SIZE);

                // Verify HMAC tag before decrypting (MAC-then-decrypt).
                byte[] _expectedTag;
                using (HMACSHA256 _hmac = new HMACSHA256(macKey))
                {
                    _hmac.TransformBlock(_iv, 0, _iv.Length, null, 0);
                    _hmac.TransformFinalBlock(_ciphertext, 0, _ciphertext.Length);
                    _expectedTag = _hmac.Hash;
                }

                // Constant-time comparison to prevent timing side-channel attacks.
                if (!ConstantTimeEquals(_receivedTag, _expectedTag))
                    return null;

                // AES-256-CBC decrypt using the IV embedded in the blob.
                byte[] _plaintext;
                using (Aes _aes = Aes.Create())
                {
                    _aes.KeySize  = 256;
                    _aes.Key      = encKey;
                    _aes.IV       = _iv;
                    _aes.Mode     = CipherMode.CBC;
                    _aes.Padding  = PaddingMode.PKCS7;

                    using (ICryptoTransform _dec = _aes.CreateDecryptor())
                    using (MemoryStream _in = new MemoryStream(_ciphertext))
                    using (CryptoStream _cs = new CryptoStream(_in, _dec, CryptoStreamMode.Read))
                    using (MemoryStream _out = new MemoryStream())
                    {
                        // Reading through the CryptoStream strips the PKCS7 padding; invalid
                        // padding throws and ends in the outer catch.
                        _cs.CopyTo(_out);
                        _plaintext = _out.ToArray();
                    }
                }

                return Encoding.UTF8.GetString(_plaintext);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Returns early only when the lengths differ. Otherwise it visits every byte and ORs each
        /// XOR into _diff, so any difference leaves it non-zero. Both tags here are 32 bytes, so
        /// the loop always runs in full.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int _diff = 0;
            for (int _i = 0; _i < a.Length; _i++)
                _diff |= a[_i] ^ b[_i];
            return _diff == 0;
        }

        internal static bool HasPrefix(string content)
        {
            // A null argument gives false, and the comparison is ordinal, so culture settings do
            // not affect it.
            return content != null && content.StartsWith(SecretDecryptor.DecryptText(new byte[] { 0x4, 0xad, 0x81, 0xfc, 0x7c, 0x8d, 0x94, 0xe, 0x93, 0xd8, 0x86, 0xaf, 0xec, 0x2e, 0x45, 0x6d, 0x82, 0xe0, 0xdb, 0x1d, 0x62, 0xfd, 0x3a, 0xe4, 0xc4, 0x84, 0xcb, 0xbd, 0x37, 0x57, 0xfd, 0xbc, 0xaa, 0x7a, 0x1b, 0x4d, 0xc1, 0x9c, 0xfe, 0x9a, 0x5, 0xf9, 0x80, 0x97, 0x9a, 0xeb, 0x0, 0x10 }, 5), StringComparison.Ordinal);
        }

        /// <summary>
        /// The two distinct labels keep the AES and MAC subkeys independent even though both come
        /// from the same signature and salt; SessionSealer uses the same two labels.
        /// </summary>
        private static readonly byte[] AesKeyInfo = Encoding.UTF8.GetBytes("aes-key");

        private static readonly byte[] MacKeyInfo = Encoding.UTF8.GetBytes("mac-key");
    }
}
