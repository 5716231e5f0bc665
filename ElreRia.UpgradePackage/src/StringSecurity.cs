/*
 * Encrypts strings with DES to Base64 text and decrypts that text back. Both methods take the key
 * from the first 8 characters of the password and use the shared IV, so text only decrypts with
 * the same password. Any error returns the input unchanged, so a caller cannot tell a failure from
 * a result by the type of what comes back.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace ElreRia.UpgradePackage
{
    class StringSecurity
    {
        /// <summary>
        /// Shared by both methods; encryption and decryption must use the same value.
        /// </summary>
        static byte[] IV = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// DES加密
        /// </summary>
        /// <param name="encryptString">加密字符串</param>
        /// <param name="encryptKey">密码</param>
        /// <returns>加密后的字符串</returns>   
        public static string EncryptDES(string encryptString, string encryptKey)
        {
            try
            {
                // A password under 8 characters makes Substring throw; non-ASCII characters give
                // more than 8 UTF-8 bytes, which DES rejects. Both cases return the input
                // unchanged.
                byte[] rgbKey = Encoding.UTF8.GetBytes(encryptKey.Substring(0, 8));
                byte[] inputByteArray = Encoding.UTF8.GetBytes(encryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                // DES defaults to CBC mode with PKCS7 padding here; FlushFinalBlock writes the
                // padded last block, and without it the output would be cut short.
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateEncryptor(rgbKey, IV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch
            {
                return encryptString;
            }
        }

        /// <summary>
        /// DES解密
        /// </summary>
        /// <param name="decryptString">解密字符串</param>
        /// <param name="decryptKey">密码</param>
        /// <returns>解密后的字符串</returns>
        public static string DecryptDES(string decryptString, string decryptKey)
        {
            try
            {
                byte[] rgbKey = Encoding.UTF8.GetBytes(decryptKey.Substring(0, 8));
                // Input that is not Base64 throws here, so plain text passes through unchanged.
                byte[] inputByteArray = Convert.FromBase64String(decryptString);
                DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                MemoryStream mStream = new MemoryStream();
                CryptoStream cStream = new CryptoStream(mStream, dCSP.CreateDecryptor(rgbKey, IV), CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                // A wrong key usually fails the padding check and returns the input as given.
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch
            {
                return decryptString;
            }
        }
    }
}
