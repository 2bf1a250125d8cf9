/*
 * Turns text into Base64 DPAPI ciphertext and back. Decrypt needs the same entropy and scope that
 * Encrypt used, or Unprotect throws a CryptographicException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace QuaroVex.Core.Utilities
{
    /// <summary>
    /// DPAPI protection of the stored password, with the user's token as the entropy.
    /// </summary>
    public static class Encryption
    {
        /// <summary>
        /// The entropy's UTF-8 bytes are mixed in, so a password stored under one token can't be
        /// read back with another.
        /// </summary>
        public static string Encrypt(string text, string entropy, DataProtectionScope scope)
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(entropy), scope);
            return Convert.ToBase64String(data);
        }

        public static string Decrypt(string text, string entropy, DataProtectionScope scope)
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(text), Encoding.UTF8.GetBytes(entropy), scope);
            return Encoding.UTF8.GetString(data);
        }
    }
}
