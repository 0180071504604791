// Stand-in for the taxpayer's certificate (the CA certificate of the tax device) as the local crypto service and
// the pipe helper hold it: its tax number, its password and its container type, the client hello and the
// client auth of the tax-bureau handshake. The tax bureau stand-in checks the auth with Sign.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CryptService
{
    public class TaxCert
    {
        /// <summary>
        /// 国密（SM2）容器类型；RSA 为 "1"
        /// </summary>
        public const string SM2ProvType = "2050";

        public string Nsrsbh { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// 客户端问候：证书税号和随机数
        /// </summary>
        public string ClientHello()
        {
            return Hex(Encoding.UTF8.GetBytes(Nsrsbh + "|" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// 用证书对服务端问候签名
        /// </summary>
        public string ClientAuth(string serverHello)
        {
            return Sign(Nsrsbh, serverHello);
        }

        public static string Sign(string nsrsbh, string data)
        {
            using (var sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(nsrsbh + "|" + data)));
            }
        }

        /// <summary>
        /// 客户端问候中的证书税号，不是问候时为 null
        /// </summary>
        public static string HelloNsrsbh(string clientHello)
        {
            if (string.IsNullOrEmpty(clientHello) || clientHello.Length % 2 != 0)
            {
                return null;
            }
            var bytes = new byte[clientHello.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(clientHello.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, null, out bytes[i]))
                {
                    return null;
                }
            }
            var parts = Encoding.UTF8.GetString(bytes).Split('|');
            return parts.Length == 2 && parts[0].Length > 0 ? parts[0] : null;
        }

        /// <summary>
        /// 十六进制文本（表单里不需要转义）
        /// </summary>
        public static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }
    }
}
