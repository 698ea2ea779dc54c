/*
 * Turns Base64 text into UTF-8 text by decrypting it with DES under a fixed built-in key.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MovieMaker.Common.Utls
{
    public static class FTPUtl
    {
        private static readonly byte[] DesKey = Encoding.ASCII.GetBytes("Upd8Feed");

        /// <summary>
        /// Base64 → DES (CBC, PKCS7) → UTF-8 text
        /// </summary>
        public static string DesDecrypt(string encrypted)
        {
            // Invalid Base64 throws FormatException here; bytes that do not decrypt to valid
            // padding throw from TransformFinalBlock.
            var bytes = Convert.FromBase64String(encrypted);
            using (var des = new DESCryptoServiceProvider { Key = DesKey, IV = DesKey })
            using (var decryptor = des.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }
    }
}
