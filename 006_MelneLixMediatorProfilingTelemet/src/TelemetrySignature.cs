using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MelneLix.Mediator.Profiling.Telemetry
{
    /// <summary>
    /// HMAC-SHA256 signing helper.
    /// Signature is computed over the <see cref="TelemetryBatchDto"/> serialized to UTF-8 JSON
    /// with its signature blanked, using the token as the key.
    /// </summary>
    public static class TelemetrySignature
    {
        /// <summary>
        /// Returns a Base64 HMAC-SHA256 of the batch's JSON with Signature set to null.
        /// </summary>
        public static string ComputeBase64(TelemetryBatchDto batch, string token)
        {
            if (batch == null) throw new ArgumentNullException(nameof(batch));
            // An empty key is rejected, so an unkeyed signature can never be produced.
            if (string.IsNullOrEmpty(token)) throw new ArgumentException("token is required", nameof(token));

            // Compute over the batch with signature blanked, then put original signature back.
            var saved = batch.Signature;
            // Blanking makes the result the same whether or not the batch was already signed, so a
            // verifier can recompute it.
            batch.Signature = null;
            try
            {
                // Default serializer options; signer and verifier must use the same ones, or the
                // bytes and the hash differ.
                var canonical = JsonSerializer.SerializeToUtf8Bytes(batch);
                using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(token));
                var hash = hmac.ComputeHash(canonical);
                return Convert.ToBase64String(hash);
            }
            finally
            {
                // Restores the caller's signature even if hashing throws. The batch is changed for
                // a moment, so it must not be shared across threads while this runs.
                batch.Signature = saved;
            }
        }
    }
}
