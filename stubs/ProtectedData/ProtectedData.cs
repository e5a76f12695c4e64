// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only where the
// OS is not Windows, where the real package throws. It really encrypts: AES-GCM with a random key
// kept in the current user's profile folder, so only that user can decrypt. The entropy and scope
// arguments are accepted as the callers pass them; the key is always the current user's.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
            byte[] cipher = new byte[userData.Length];
            byte[] tag = new byte[TagSize];
            using (var aes = new AesGcm(UserKey(), TagSize))
                aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
            byte[] result = new byte[NonceSize + TagSize + cipher.Length];
            nonce.CopyTo(result, 0);
            tag.CopyTo(result, NonceSize);
            cipher.CopyTo(result, NonceSize + TagSize);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");
            byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(UserKey(), TagSize))
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                    encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }

        private static byte[] UserKey()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".teamsbackup-dataprotection.key");
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            return File.ReadAllBytes(path);
        }
    }
}
