/*
 * Builds a request signature from the current Unix time in milliseconds and the lowercase hex MD5
 * of that time joined with the data.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 请求头 sign 的值：时间戳(毫秒).MD5(时间戳+数据)
    /// </summary>
    public static class SignUtils
    {
        public static string Sign(string data = null)
        {
            // Null data adds nothing to the hashed text, so Sign() hashes the timestamp alone and
            // returns the timestamp, a dot and 32 hex characters.
            var timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(timestamp + data));
                return timestamp + "." + BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
    }
}
