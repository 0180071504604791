/*
 * Text helpers: Base64 of UTF-8 text, reversible DES encryption of stored passwords with a
 * built-in key and IV, and a small INI reader. TryDecrypt reverses EncryptText. Any value it
 * cannot decode or decrypt is returned unchanged, so values that EncryptText did not produce pass
 * through.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace peldavik.windows.dzfp.Common.Text
{
    public static class TextUtil
    {
        /// <summary>
        /// DES needs an 8-byte key and an 8-byte IV, so both arrays must stay that length.
        /// </summary>
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("dzfpuser");
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("ivpk2017");

        public static string Base64Encode(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// 加密保存的密码（DES，base64）
        /// </summary>
        public static string EncryptText(string s)
        {
            using (var des = new DESCryptoServiceProvider { Key = Key, IV = IV, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var encryptor = des.CreateEncryptor())
            {
                // Null is encrypted as an empty string, so it decrypts back to "" and not to null.
                var data = Encoding.UTF8.GetBytes(s ?? string.Empty);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// 解密EncryptText的结果；不是加密的值（如旧版本保存的hash密码）时原样返回
        /// </summary>
        public static string TryDecrypt(string s)
        {
            try
            {
                using (var des = new DESCryptoServiceProvider { Key = Key, IV = IV, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
                using (var decryptor = des.CreateDecryptor())
                {
                    var data = Convert.FromBase64String(s);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch (Exception)
            {
                // A Base64 or padding failure returns the input as it was; null input also lands
                // here and comes back as null.
                return s;
            }
        }

        /// <summary>
        /// 读取ini文件中的值，没有时返回def
        /// </summary>
        public static string getIniString(string section, string key, string def, string path)
        {
            if (!File.Exists(path))
            {
                return def;
            }
            var inSection = false;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // A section header turns matching on or off, so a key counts only between its own
                // header and the next header.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                var pos = line.IndexOf('=');
                // pos > 0 skips lines with no '=' or an empty key, and the first match wins; for
                // example, "Port = 80" under the right section returns "80".
                if (inSection && pos > 0 && string.Equals(line.Substring(0, pos).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(pos + 1).Trim();
                }
            }
            return def;
        }
    }
}
