using System.Linq;
using System.Text;

namespace MelleVan
{
    public static class AesOperation
    {
        /// <summary>
        /// The key may be any length; HMAC hashes keys longer than the 64-byte block first.
        /// </summary>
        public static byte[] HmacSHA256(byte[] data, byte[] key)
        {
            using (var hmac = new System.Security.Cryptography.HMACSHA256(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        public static string DecryptString(byte[] cipherBytes, byte[] key, byte[] iv)
        {
            // Create an Aes object 
            // with the specified key and IV. 
            var rijAlg = System.Security.Cryptography.Aes.Create();

            //Settings
            rijAlg.Mode = System.Security.Cryptography.CipherMode.CBC;
            rijAlg.Padding = System.Security.Cryptography.PaddingMode.PKCS7;

            // Key must be 16, 24 or 32 bytes and IV 16 bytes, or the setters throw.
            rijAlg.Key = key;
            rijAlg.IV = iv;

            // Create a decrytor to perform the stream transform.
            System.IO.MemoryStream cipherStream = new System.IO.MemoryStream();
            System.Security.Cryptography.ICryptoTransform decryptor = rijAlg.CreateDecryptor();
            System.Security.Cryptography.CryptoStream csDecryptor =
                new System.Security.Cryptography.CryptoStream(cipherStream, decryptor,
                System.Security.Cryptography.CryptoStreamMode.Write);
            string plaintext = string.Empty;
            try
            {

                // Write the cipher bytes through the decrypting stream 
                // and place the result in a string.
                csDecryptor.Write(cipherBytes, 0, cipherBytes.Length);
                // FlushFinalBlock decrypts the last block and strips PKCS7 padding; it throws if
                // the key, IV or padding do not match, so no partial text is returned.
                csDecryptor.FlushFinalBlock();

                // return the string
                byte[] plainText = cipherStream.ToArray();
                // ASCII maps any byte above 127 to '?', so non-ASCII plaintext is not recovered
                // intact.
                plaintext = Encoding.ASCII.GetString(plainText, 0, plainText.Length);
            }
            finally
            {
                // Close the streams. 
                cipherStream.Close();
                // The finally block closes both streams even when decryption throws.
                csDecryptor.Close();
            }
            return plaintext;
        }
    }
}
