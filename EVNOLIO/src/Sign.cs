/*
 * Signs invoice data and checks certificate passwords through a native USB-key library. GetFpqmz
 * gets the data to sign from FPCX, undoes XML escaping, signs it, and checks the signature length
 * against the first four hex digits of fpxx.qmcs. GetFpqmLength signs a fixed test string to find
 * the signature length. Native output arrives in zero-terminated byte buffers, which
 * byteArray2String decodes as GBK.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

using EVNOLIO.Print;
using System.Globalization;

namespace EVNOLIO
{
    internal class Sign
    {
        #region 外部函式

        /// <summary>
        /// 使用ukey进行数据签名
        /// </summary>
        /// <param name="password">证书密码（6位）</param>
        /// <param name="xml">需要签名的内容</param>
        /// <param name="base64String">可读字符串</param>
        /// <param name="errorString">错误信息字串</param>
        /// <returns>调用返回值</returns>
        [DllImport("NisecSslNet.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int UsbKeySignData(string password, string xml,
            byte[] base64String, byte[] errorString);

        [DllImport("NisecSslNet.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int VerifyUsbKeyPwd(string password, byte[] errorString);

        #endregion

        /// <summary>
        /// 计算byte数组的长度（数组中存在"\0"）
        /// </summary>
        private static int byteArrayLength(byte[] bytes){
            // Counts the bytes before the first zero, or the whole array if no byte is zero.
            int res = 0;
            foreach (byte item in bytes)
            {
                if(item == (byte)0)
                    break;
                ++res;
            }
            return res;
        }

        /// <summary>
        /// 将字节数组转化为字符串，编码类型为GBK
        /// </summary>
        private static string byteArray2String(byte[] bytes) {
            return Encoding.GetEncoding("GBK").GetString(bytes, 0, byteArrayLength(bytes));
        }

        internal static void GetFpqmz(Fpxx fpxx)
        {
            lock (YYTaxDevice.CertLock)
            {
                ///此处密码已检查过，加密芯片要求一段时间内不能有相同密码///
                string signdata = FPCX.GetFpqmsj(fpxx).Replace("&lt;", "<")
                                                    .Replace("&gt;", ">")
                                                    .Replace("&amp;", "&")
                                                    .Replace("&quot;", "\"")
                                                    .Replace("&apos;", "'")
                                                    .Replace("&#xd;", "\r");
                if (string.IsNullOrEmpty(signdata))
                    throw new Exception("获取签名值失败，签名数据为空");
                byte[] signret = new byte[4096];
                byte[] errorString = new byte[4096];

                int ret = UsbKeySignData(fpxx.certPassword, signdata, signret, errorString);
                if (ret != 0)
                    throw new Exception("获取签名值失败，错误信息：" + byteArray2String(errorString));

                // Only the text before the first zero byte of the 4096-byte buffer becomes the
                // signature.
                fpxx.qmz = byteArray2String(signret);
                // The first four characters of qmcs are read as hex, so "00AC" expects a
                // 172-character signature.
                int len = int.Parse(fpxx.qmcs.Substring(0, 4), NumberStyles.HexNumber);
                if (fpxx.qmz.Length != len)
                    throw new Exception(
                        string.Format("获取签名值失败，签名值长度错误(len1:{0}, len2:{1})", fpxx.qmz.Length, len));
            }
        }

        internal static int GetFpqmLength(string certPassword)
        {
            int ret;
            int res;
            byte[] signret;
            byte[] errorString;

            lock (YYTaxDevice.CertLock)
            ///此处密码已检查过，加密芯片要求一段时间内不能有相同密码///
            {
                signret = new byte[1024];
                errorString = new byte[1024];

                // Any fixed input works here, because only the length of the resulting signature
                // is used.
                ret = UsbKeySignData(certPassword, "1234567890abcdef", signret, errorString);
                if (ret != 0)
                    throw new Exception(byteArray2String(errorString));

                res = byteArrayLength(signret);
            }

            return res;
        }

        internal static void CheckCertPassword(string certPassword, out string errorMessage)
        {
            // On failure, errorMessage is filled before the throw, and because it is an out
            // parameter the caller's variable keeps the text. Unlike the signing calls, this one
            // does not take CertLock.
            errorMessage = string.Empty;

            byte[] errorString = new byte[1024];
            int ret = VerifyUsbKeyPwd(certPassword, errorString);
            if (ret != 0)
            {
                errorMessage = Encoding.GetEncoding("GBK").GetString(errorString).TrimEnd('\0');
                throw new Exception(errorMessage);
            }


        }
    }
}
