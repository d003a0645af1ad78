// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not run on Linux:
// AES-CBC with HMAC-SHA256 under a random per-user key kept in the user's profile (pti-dpapi/key).
using System.IO;

namespace System.Security.Cryptography
{
    /// <summary>
    /// Unlike DPAPI, where any user of the machine can unprotect LocalMachine data, both scopes use
    /// the same per-user key file and the scope only changes the derived keys. LocalMachine output
    /// therefore opens only for the user who made it. Protect throws NullReferenceException on null
    /// userData, not ArgumentNullException.
    /// </summary>
    public enum DataProtectionScope { CurrentUser, LocalMachine }

    public static class ProtectedData
    {
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            using Aes aes = Aes.Create();
            aes.Key = Key(1, optionalEntropy, scope);
            byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(userData, 0, userData.Length);
            byte[] body = new byte[16 + cipher.Length];
            aes.IV.CopyTo(body, 0);
            cipher.CopyTo(body, 16);
            using var hmac = new HMACSHA256(Key(2, optionalEntropy, scope));
            byte[] result = new byte[body.Length + 32];
            body.CopyTo(result, 0);
            hmac.ComputeHash(body).CopyTo(result, body.Length);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            int length = (encryptedData?.Length ?? 0) - 32;
            if (length < 32) throw new CryptographicException("The data is invalid.");
            using var hmac = new HMACSHA256(Key(2, optionalEntropy, scope));
            if (!CryptographicOperations.FixedTimeEquals(hmac.ComputeHash(encryptedData, 0, length), encryptedData.AsSpan(length)))
                throw new CryptographicException("The data is invalid.");
            using Aes aes = Aes.Create();
            aes.Key = Key(1, optionalEntropy, scope);
            aes.IV = encryptedData.AsSpan(0, 16).ToArray();
            return aes.CreateDecryptor().TransformFinalBlock(encryptedData, 16, length - 16);
        }

        /// <summary>Derives the cipher (1) or MAC (2) key from the user's key file, the scope and the entropy.</summary>
        private static byte[] Key(byte purpose, byte[] entropy, DataProtectionScope scope)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create), "pti-dpapi");
            string path = Path.Combine(folder, "key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(folder);
                byte[] fresh = new byte[32];
                RandomNumberGenerator.Fill(fresh);
                try { using var file = new FileStream(path, FileMode.CreateNew); file.Write(fresh, 0, fresh.Length); }
                catch (IOException) { }
            }
            using var derive = new HMACSHA256(File.ReadAllBytes(path));
            entropy ??= Array.Empty<byte>();
            byte[] input = new byte[2 + entropy.Length];
            input[0] = purpose;
            input[1] = (byte)scope;
            entropy.CopyTo(input, 2);
            return derive.ComputeHash(input);
        }
    }
}
