using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.WindowsAPIDecodePack
{
    /// <summary>
    /// 加解密相关方法
    /// </summary>
    public static class StringEnDeHelper
    {

        /// <summary>
        /// 加密方法
        /// </summary>
        /// <param name="str">需要加密的字符串</param>
        /// <param name="encryptKey">密钥,8字节</param>
        public static string Encrypt(string str,string encryptKey)
        {
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            byte[] key = Encoding.Unicode.GetBytes(encryptKey);
            byte[] data = Encoding.Unicode.GetBytes(str);
            MemoryStream stream = new MemoryStream();
            // The key doubles as the IV, so the same input and key always give the same output.
            // Unicode is UTF-16, so a 4-character key yields the 8 bytes DES needs.
            CryptoStream cryptoStream = new CryptoStream(stream, provider.CreateEncryptor(key, key), CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            // Writes the padded last block. For example, "ab" is 4 bytes, padded to 8, giving 12
            // Base64 characters.
            cryptoStream.FlushFinalBlock();
            return Convert.ToBase64String(stream.ToArray());
        }

        /// <summary>
        /// 解密方法
        /// </summary>
        /// <param name="str">需要解密的字符串</param>
        /// <param name="encryptKey">密钥,8字节</param>
        public static string Decrypt(string str,string encryptKey)
        {
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            byte[] key = Encoding.Unicode.GetBytes(encryptKey);
            byte[] data = Convert.FromBase64String(str);
            MemoryStream stream = new MemoryStream();
            CryptoStream cryptoStream = new CryptoStream(stream, provider.CreateDecryptor(key, key), CryptoStreamMode.Write);
            cryptoStream.Write(data, 0, data.Length);
            // A wrong key typically fails here with a padding error.
            cryptoStream.FlushFinalBlock();
            return Encoding.Unicode.GetString(stream.ToArray());
        }



        /// <summary>
        /// 非正向加密
        /// </summary>
        public static string DecryptStrDiy(string sourceStr, bool isRFC = false)
        {
            var chars = sourceStr.ToCharArray();
            char lastStr = chars[chars.Length - 1];
            // A trailing '0' is kept and the character before it is bumped instead, so "ab0"
            // becomes "ac0". One-character or empty input throws.
            if (lastStr == '0')
            {
                lastStr = chars[chars.Length - 2];
                var needIntLast = Convert.ToInt32(lastStr);
                var needDealLast = needIntLast + 1;
                var findLast = Convert.ToChar(needDealLast);
                var newChars = sourceStr.Substring(0, sourceStr.Length - 2) + findLast + chars[chars.Length - 1];
                sourceStr = newChars;
                if (isRFC)
                    return sourceStr.Substring(1, sourceStr.Length - 1);
                else
                    return sourceStr;
            }
            else
            {
                // Bumps the last character by one code point, so "x9" becomes "x:".
                var needIntLast = Convert.ToInt32(lastStr);
                var needDealLast = needIntLast + 1;
                var findLast = Convert.ToChar(needDealLast);
                var newChars = sourceStr.Substring(0, sourceStr.Length - 1) + findLast;
                sourceStr = newChars;
                if (isRFC)
                    return sourceStr.Substring(1, sourceStr.Length - 1);
                else
                    return sourceStr;
            }
        }
        
    }
}
