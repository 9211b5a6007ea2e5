// Stand-in for JD's TDE SDK client, which no registry serves here: it encrypts and decrypts with the
// shared stand-in cipher and recognises exactly its own ciphertext.
using StandIn;

namespace Jd.ACES
{
    public class TDEClient
    {
        private const string Platform = "JingDong";

        public static bool isEncryptData(string value)
        {
            return StandInCipher.TryDecrypt(Platform, value, out _);
        }

        /// <summary>
        /// JD's ciphertext of a plaintext, as the platform hands it out with its orders
        /// </summary>
        public static string Encrypt(string plain)
        {
            return StandInCipher.Encrypt(Platform, plain);
        }

        public static string Decrypt(string value)
        {
            return StandInCipher.Decrypt(Platform, value);
        }
    }
}
