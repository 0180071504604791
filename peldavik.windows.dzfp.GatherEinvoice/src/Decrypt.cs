/*
 * Turns Base64 column values back into text by decoding the bytes as GBK.
 */
using System;
using System.Text;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    /// <summary>
    /// 航信开票软件数据库中密文、备注列的还原（列值为 GBK 文本的 Base64）
    /// </summary>
    public static class Decrypt
    {
        /// <summary>
        /// A null or non-Base64 value makes Convert.FromBase64String throw, and nothing here
        /// catches it.
        /// </summary>
        public static string MW(string cipher)
        {
            return Encoding.GetEncoding("gbk").GetString(Convert.FromBase64String(cipher));
        }

        public static string BZ(string remark)
        {
            return Encoding.GetEncoding("gbk").GetString(Convert.FromBase64String(remark));
        }
    }
}
