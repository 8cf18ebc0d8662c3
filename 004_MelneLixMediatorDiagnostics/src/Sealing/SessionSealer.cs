/*
 * Encrypts a byte payload under a 32-byte session key and returns IV, AES-256-CBC ciphertext and
 * an HMAC-SHA256 tag over IV plus ciphertext. This is the same layout LicenseTokenCodec builds for
 * tokens. Here the session key serves directly as the pseudorandom key: Expand alone derives both
 * subkeys, with no extract step and no salt.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace MelneLix.Mediator.Diagnostics.Sealing
{
    internal static class SessionSealer
    {
        private const int IvSize = 16;
        private const int TagSize = 32;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] Seal(byte[] plaintextBytes, byte[] sessionKey)
        {
            byte[] encKey = Expand(sessionKey, AesKeyInfo);
            byte[] macKey = Expand(sessionKey, MacKeyInfo);

            Aes aes = Aes.Create();
            aes.KeySize = 256;
            aes.Key = encKey;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // A fresh random IV on each call means sealing the same plaintext twice gives
            // different output.
            aes.GenerateIV();

            byte[] iv = aes.IV;
            ICryptoTransform cryptoTransform = aes.CreateEncryptor();
            // Encrypts the whole buffer in one call and adds PKCS7 padding; for example, 20 bytes
            // become 32 bytes of ciphertext.
            byte[] ciphertext = cryptoTransform.TransformFinalBlock(plaintextBytes, 0, plaintextBytes.Length);

            HMACSHA256 hmacsha = new HMACSHA256(macKey);
            hmacsha.TransformBlock(iv, 0, iv.Length, null, 0);
            hmacsha.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
            byte[] tag = hmacsha.Hash;

            byte[] result = new byte[IvSize + ciphertext.Length + TagSize];
            Array.Copy(iv, 0, result, 0, IvSize);
            Array.Copy(ciphertext, 0, result, IvSize, ciphertext.Length);
            Array.Copy(tag, 0, result, IvSize + ciphertext.Length, TagSize);

            Array.Clear(encKey, 0, encKey.Length);
            Array.Clear(macKey, 0, macKey.Length);

            return result;
        }

        /// <summary>
        /// Single-block HKDF expand: HMAC(prk, info followed by 0x01) yields 32 bytes, used as the
        /// AES-256 key and as the MAC key.
        /// </summary>
        private static byte[] Expand(byte[] prk, byte[] info)
        {
            byte[] _discardIntermediate = new byte[info.Length + 1];

            Array.Copy(info, 0, _discardIntermediate, 0, info.Length);
            _discardIntermediate[info.Length] = 1;
            byte[] array;
            using (HMACSHA256 hmacsha = new HMACSHA256(prk))
            {
                array = hmacsha.ComputeHash(_discardIntermediate);
            }
            Array.Clear(_discardIntermediate, 0, _discardIntermediate.Length);
            return array;
        }

        private static readonly byte[] AesKeyInfo = Encoding.UTF8.GetBytes("aes-key");

        private static readonly byte[] MacKeyInfo = Encoding.UTF8.GetBytes("mac-key");
    }
}
