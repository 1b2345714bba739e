using System;
using System.Text;

namespace GARRETRA.EC.Utilities.Misc
{
    public static class GARRETRAEncryption
    {
        private const string c_Prefix = "{GE1}";
        private static readonly byte[] s_Key = Encoding.ASCII.GetBytes("GARRETRA.EC");

        /// <summary>
        /// Encodes a password for an option value such as DBPASS='...': the marker {GE1} and the
        /// Base64 of its UTF-8 bytes mixed with a fixed key, so the text holds no quote,
        /// semicolon or blank and does not show the password.
        /// </summary>
        public static string Encrypt(string password)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] ^= s_Key[i % s_Key.Length];
            return c_Prefix + Convert.ToBase64String(bytes);
        }
    }
}
