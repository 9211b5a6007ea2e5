// Shared helper of the marketplace stand-ins in stubs/ (their real services can't be reached from
// here): a reversible, authenticated encoding with one key per platform, so each stand-in turns
// plaintext into its own ciphertext, recognises exactly its own ciphertext, and turns it back.
// The same plaintext gives the same ciphertext and the same search index.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace StandIn
{
    public static class StandInCipher
    {
        private static byte[] Key(string platform)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes("stand-in key of " + platform));
        }

        private static byte[] Mac(string platform, string purpose, string plain)
        {
            return HMACSHA256.HashData(Key(platform), Encoding.UTF8.GetBytes(purpose + ":" + plain));
        }

        /// <summary>
        /// Base64 of IV and AES ciphertext (44 characters or more); null and empty stay as they are
        /// </summary>
        public static string Encrypt(string platform, string plain)
        {
            if (string.IsNullOrEmpty(plain))
            {
                return plain;
            }
            byte[] iv = Mac(platform, "iv", plain).Take(16).ToArray();
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key(platform);
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), iv);
                return Convert.ToBase64String(iv.Concat(cipher).ToArray());
            }
        }

        /// <summary>
        /// Decrypts this platform's ciphertext; false for anything else
        /// </summary>
        public static bool TryDecrypt(string platform, string value, out string plain)
        {
            plain = null;
            byte[] data = new byte[value?.Length ?? 0];
            if (value == null || !Convert.TryFromBase64String(value, data, out int length) || length < 32 || length % 16 != 0)
            {
                return false;
            }
            byte[] iv = data.Take(16).ToArray();
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key(platform);
                    plain = Encoding.UTF8.GetString(aes.DecryptCbc(data.Skip(16).Take(length - 16).ToArray(), iv));
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
            if (!Mac(platform, "iv", plain).Take(16).SequenceEqual(iv))
            {
                plain = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Decrypts this platform's ciphertext, or gives null
        /// </summary>
        public static string Decrypt(string platform, string value)
        {
            return TryDecrypt(platform, value, out string plain) ? plain : null;
        }

        /// <summary>
        /// Search index of a plaintext (16 Base64 characters); null and empty stay as they are
        /// </summary>
        public static string Index(string platform, string plain)
        {
            return string.IsNullOrEmpty(plain) ? plain : Convert.ToBase64String(Mac(platform, "index", plain).Take(12).ToArray());
        }
    }
}
