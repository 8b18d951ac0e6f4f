/*
 * Encrypts and decrypts short strings with DES and exchanges the ciphertext as Base64. The
 * one-argument overloads use built-in key and IV strings, and the two-argument ones take the key
 * from the caller. IPCheckHelper uses Decrypt to unwrap the payload the lookup endpoint returns.
 * Both directions return null on any failure instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IPChecker
{
    static class IPEncryptor
    {
        public static string Encrypt(string ip)
        {
            return DesEncript(ip, "YOUR_DES_KEY", "YOUR_DES_IV");
        }

        public static string Decrypt(string ip)
        {
            return DesDecript(ip, "YOUR_DES_KEY", "YOUR_DES_IV");
        }

        public static string Encrypt(string ip, string key)
        {
            return DesEncript(ip, key, "YOUR_DES_IV");
        }

        public static string Decrypt(string ip, string key)
        {
            return DesDecript(ip, key, "YOUR_DES_IV");
        }

        /// <summary> 
        /// DES加密字符串 
        /// </summary> 
        /// <param name="inputString">待加密的字符串</param> 
        /// <param name="key">加密密钥,要求为8位</param> 
        /// <param name="iv">初始化向量,要求为8位</param> 
        /// <returns>加密成功返回加密后的字符串，失败返回null</returns> 
        private static string DesEncript(string inputString, string key, string iv)
        {
            try
            {
                // Only the first 8 characters of the key and IV are used, as UTF-8 bytes. A
                // shorter string makes Substring throw, and non-ASCII characters give more than 8
                // bytes, which DES rejects, so both cases end in null.
                byte[] rgbKey = Encoding.UTF8.GetBytes(key.Substring(0, 8));
                byte[] rgbIV = Encoding.UTF8.GetBytes(iv.Substring(0, 8));
                byte[] inputByteArray = Encoding.UTF8.GetBytes(inputString);
                using DESCryptoServiceProvider dCSP = new DESCryptoServiceProvider();
                using ICryptoTransform transform = dCSP.CreateEncryptor(rgbKey, rgbIV);
                using MemoryStream mStream = new MemoryStream();
                using CryptoStream cStream = new CryptoStream(mStream, transform, CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock writes the padded last block; reading mStream before it would
                // lose that block.
                cStream.FlushFinalBlock();
                return Convert.ToBase64String(mStream.ToArray());
            }
            catch { }
            return null;
        }

        /// <summary> 
        /// DES解密字符串 
        /// </summary> 
        /// <param name="inputString">待解密的字符串</param> 
        /// <param name="key">解密密钥,要求为8位,和加密密钥相同</param> 
        /// <param name="iv">初始化向量,要求为8位，和加密初始化向量相同</param> 
        /// <returns>解密成功返回解密后的字符串，失败返回null</returns> 
        private static string DesDecript(string inputString, string key, string iv)
        {
            try
            {
                byte[] rgbKey = Encoding.UTF8.GetBytes(key.Substring(0, 8));
                byte[] rgbIV = Encoding.UTF8.GetBytes(iv.Substring(0, 8));
                // Input that is not valid Base64 throws here and yields null.
                byte[] inputByteArray = Convert.FromBase64String(inputString);
                using DESCryptoServiceProvider DCSP = new DESCryptoServiceProvider();
                using ICryptoTransform transform = DCSP.CreateDecryptor(rgbKey, rgbIV);
                using MemoryStream mStream = new MemoryStream();
                using CryptoStream cStream = new CryptoStream(mStream, transform, CryptoStreamMode.Write);
                cStream.Write(inputByteArray, 0, inputByteArray.Length);
                cStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
            catch { }
            return null;
        }
    }
}
