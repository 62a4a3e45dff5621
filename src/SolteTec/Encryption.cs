/*
 * Encrypts and decrypts UTF-8 text with AES, using the SHA-256 hash of the EncryptKey setting
 * joined with an optional extra key string as a 256-bit key. Encrypt uses the random IV of a fresh
 * Aes instance and stores it in front of the ciphertext. Decrypt reads the first 16 bytes back as
 * that IV. The one-argument overloads add no extra key, so a text encrypted with an extra key only
 * decrypts with the same one and the same setting.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SolteTec
{
    /// <summary>
    /// 数据加密（AES），密钥取配置 EncryptKey
    /// </summary>
    public static class Encryption
    {
        public static string Encrypt(string strText)
        {
            return Encrypt(strText, "");
        }

        public static string Decrypt(string strText)
        {
            return Decrypt(strText, "");
        }

        /// <summary>
        /// 密文为 Base64(IV + 数据)
        /// </summary>
        public static string Encrypt(string strText, string strKey)
        {
            using (Aes aes = CreateAes(strKey))
            using (ICryptoTransform ct = aes.CreateEncryptor())
            {
                byte[] arrData = Encoding.UTF8.GetBytes(strText);
                byte[] arrEnc = ct.TransformFinalBlock(arrData, 0, arrData.Length);
                byte[] arrAll = new byte[aes.IV.Length + arrEnc.Length];
                aes.IV.CopyTo(arrAll, 0);
                arrEnc.CopyTo(arrAll, aes.IV.Length);
                return Convert.ToBase64String(arrAll);
            }
        }

        public static string Decrypt(string strText, string strKey)
        {
            byte[] arrAll = Convert.FromBase64String(strText);
            using (Aes aes = CreateAes(strKey))
            {
                // 16 is the AES block and IV size. Decoded input shorter than 16 bytes makes
                // Array.Copy throw.
                byte[] arrIV = new byte[16];
                Array.Copy(arrAll, arrIV, 16);
                aes.IV = arrIV;
                using (ICryptoTransform ct = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(ct.TransformFinalBlock(arrAll, 16, arrAll.Length - 16));
                }
            }
        }

        private static Aes CreateAes(string strKey)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(Common.GetConfig("EncryptKey") + strKey));
            }
            return aes;
        }
    }
}
