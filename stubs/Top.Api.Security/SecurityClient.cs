// Stand-in for the Taobao TOP SDK's security client, which no registry serves here: ciphertext of
// type "simple" is ~cipher~1~ and of type "phone" is $cipher$1$, each with its own key of the shared
// stand-in cipher, and IsEncryptData recognises exactly that.
using StandIn;

namespace Top.Api.Security
{
    public class SecurityClient
    {
        private static string Separator(string type)
        {
            return type == "phone" ? "$" : "~";
        }

        public static bool IsEncryptData(string value, string type)
        {
            return Decrypt(value, type) != null;
        }

        public static string Encrypt(string value, string type)
        {
            string separator = Separator(type);
            return string.IsNullOrEmpty(value) ? value : separator + StandInCipher.Encrypt("TaoBao " + type, value) + separator + "1" + separator;
        }

        /// <summary>
        /// The plaintext of this type's ciphertext, or null
        /// </summary>
        public static string Decrypt(string value, string type)
        {
            string separator = Separator(type);
            string suffix = separator + "1" + separator;
            if (value == null || value.Length <= suffix.Length || !value.StartsWith(separator) || !value.EndsWith(suffix))
            {
                return null;
            }
            return StandInCipher.Decrypt("TaoBao " + type, value.Substring(1, value.Length - 1 - suffix.Length));
        }
    }
}
