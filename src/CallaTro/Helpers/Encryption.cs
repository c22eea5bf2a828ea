using System;
using System.Security.Cryptography;
using System.Text;

namespace CallaTro.Helpers
{
    /// <summary>
    /// The user-info file's encoding: AES with a key and IV derived from the salt and key kept in
    /// the credential store, written as Base64 text. Both throw when no credentials are stored.
    /// </summary>
    static class Encryption
    {
        public static string Encode(string text)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string Decode(string text)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(text.Trim());
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes CreateAes()
        {
            Credentials credentials = new Credentials();
            if (!credentials.GetCredentials())
                throw new InvalidOperationException("No salt and key are stored in the credential store.");
            // The salt must give at least eight bytes, or Rfc2898DeriveBytes throws.
            using (var derived = new Rfc2898DeriveBytes(credentials.key, Encoding.UTF8.GetBytes(credentials.salt)))
            {
                Aes aes = Aes.Create();
                aes.Key = derived.GetBytes(32);
                aes.IV = derived.GetBytes(16);
                return aes;
            }
        }
    }
}
