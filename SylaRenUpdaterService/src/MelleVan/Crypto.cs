using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MelleVan
{
    /// <summary>
    /// AES with a key derived from the shared secret; the random IV goes in front of the cipher text,
    /// and the whole is base64.
    /// </summary>
    public static class Crypto
    {
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("Belbenor.SylaRen");

        public static string EncryptStringAES(string plainText, string sharedSecret)
        {
            using (Aes aes = CreateAes(sharedSecret))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return Convert.ToBase64String(result);
            }
        }

        /// <summary>
        /// Throws (FormatException, CryptographicException, ArgumentException) for a text that this
        /// class did not encrypt with the same secret.
        /// </summary>
        public static string DecryptStringAES(string cipherText, string sharedSecret)
        {
            byte[] all = Convert.FromBase64String(cipherText);
            using (Aes aes = CreateAes(sharedSecret))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(all, iv, iv.Length);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(all, iv.Length, all.Length - iv.Length));
            }
        }

        private static Aes CreateAes(string sharedSecret)
        {
            Aes aes = Aes.Create();
            using (var key = new Rfc2898DeriveBytes(sharedSecret, Salt, 10000))
                aes.Key = key.GetBytes(32);
            return aes;
        }
    }
}
