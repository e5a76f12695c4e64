/*
 * Wraps Windows DPAPI to turn a string into a Base64 blob and back, and defines a credential
 * record. Encryption uses the current-user scope, so only the same Windows user account can
 * decrypt the result.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace CommonApi
{
    public static class DpapiEncryption
    {
        // Encrypt
        public static string Encrypt(string plainText)
        {
            // Null, empty and whitespace-only input is returned as is, so Decrypt hands such a
            // value back unchanged too.
            if (string.IsNullOrWhiteSpace(plainText)) return plainText;

            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

            byte[] encryptedBytes = ProtectedData.Protect(
                plainBytes,
                null,
                DataProtectionScope.CurrentUser
            );

            return Convert.ToBase64String(encryptedBytes);
        }

        // Decrypt
        public static string Decrypt(string encryptedText)
        {
            if (string.IsNullOrWhiteSpace(encryptedText)) return encryptedText;

            // Throws FormatException when the input is not Base64. Unprotect throws
            // CryptographicException when the data was protected by another user or is damaged.
            byte[] encryptedBytes = Convert.FromBase64String(encryptedText);

            byte[] plainBytes = ProtectedData.Unprotect(
                encryptedBytes,
                null,
                DataProtectionScope.CurrentUser
            );

            return Encoding.UTF8.GetString(plainBytes);
        }
    }

    public class Credential
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Domain { get; set; }
        public string Id { get; set; }
    }
}
