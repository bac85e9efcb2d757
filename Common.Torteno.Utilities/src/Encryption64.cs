using System;
using System.Security.Cryptography;
using System.Text;

namespace Common.Utilities
{
    /// <summary>
    /// Reversible encryption of a string to Base64 text, with a key fixed in the code, so that a
    /// stored password is not kept as plain text.
    /// </summary>
    public static class Encryption64
    {
        private static readonly byte[] key = Encoding.ASCII.GetBytes("vmcN3tFl");
        private static readonly byte[] iv = { 0x12, 0x34, 0x56, 0x78, 0x90, 0xAB, 0xCD, 0xEF };

        public static string EncryptString(string text)
        {
            using (DES des = DES.Create())
            {
                return Convert.ToBase64String(Transform(des.CreateEncryptor(key, iv), Encoding.UTF8.GetBytes(text)));
            }
        }

        public static string DecryptString(string encrypted)
        {
            using (DES des = DES.Create())
            {
                return Encoding.UTF8.GetString(Transform(des.CreateDecryptor(key, iv), Convert.FromBase64String(encrypted)));
            }
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            return transform.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
