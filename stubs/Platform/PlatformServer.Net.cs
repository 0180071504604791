// Stand-in for the company platform: sign-in (public key, login with the RSA-encrypted password), the billing
// stations with the DES-encrypted MQ address, the licence check (always refuses), the re-send target of stored
// result messages and the tax-bureau page the IM HTTP form relay posts to.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Platform
{
    /// <summary>
    /// 平台账号
    /// </summary>
    public class PlatformUser
    {
        public string Password { get; set; }
        /// <summary>
        /// 0 普通用户，1 管理员（LoginUserType）
        /// </summary>
        public int Usertype { get; set; }
        public bool MultiCorps { get; set; }
    }

    public partial class PlatformServer
    {
        public const string PubkeyPath = "invoiceclient-web/clientapp/login/pubkey";
        public const string LoginPath = "invoiceclient-web/clientapp/login";
        public const string BillingstationPath = "invoiceclient-web/clientapp/encconfiginfo";
        public const string LicenceCheckPath = "client-managment/privateapi/auth/check";
        public const string ReturnMsgPath = "clientmessage/privateapi/clientapp/v2/message";
        public const string VatCheckPath = "vatcheck/query";

        private readonly RSAParameters rsa = new RSACryptoServiceProvider(1024).ExportParameters(true);

        /// <summary>
        /// 账号 -> 密码与类型
        /// </summary>
        public Dictionary<string, PlatformUser> Users { get; } = new Dictionary<string, PlatformUser>();

        /// <summary>
        /// 登录发出的 token
        /// </summary>
        public HashSet<string> Tokens { get; } = new HashSet<string>();

        /// <summary>
        /// 开票点接口下发的 MQ 地址（加密后下发）
        /// </summary>
        public string MqUri { get; set; }
        public string SocketAddress { get; set; }
        public string Corpid { get; set; } = "corp-1";
        public string Protocol { get; set; } = "mq";
        public JArray Billingstations { get; set; } = new JArray();

        private void RegisterNet()
        {
            Route(PubkeyPath, req => Ok(new
            {
                modules = Hex(rsa.Modulus),
                exponent = Hex(rsa.Exponent)
            }));
            Route(LoginPath, Login);
            Route(BillingstationPath, req =>
            {
                if (!Tokens.Contains(req.Query["token"] ?? ""))
                {
                    return Fail("4003", "token 无效");
                }
                return Ok(new
                {
                    url = EncryptMqUri(MqUri ?? ""),
                    corpid = Corpid,
                    protocol = Protocol,
                    socketAddrss = SocketAddress,
                    billingstations = Billingstations
                });
            });
            // 授权校验：替身不能验证任何授权，一律拒绝
            Route(LicenceCheckPath, req => Fail("9999", "授权校验未通过"));
            Route(ReturnMsgPath, req => string.IsNullOrEmpty(req.Body) ? Fail("9999", "消息为空") : Ok(null));
            Route(VatCheckPath, VatCheck);
        }

        private PlatformResponse Login(PlatformRequest req)
        {
            var msg = JObject.Parse(req.Body);
            var account = (string)msg["Account"] ?? (string)msg["account"];
            var cipher = (string)msg["Password"] ?? (string)msg["password"];
            var usertype = (int?)(msg["Usertype"] ?? msg["usertype"]) ?? 0;
            if (account == null || !Users.TryGetValue(account, out var user))
            {
                return Fail("4001", "账号不存在");
            }
            var plain = Decrypt(cipher ?? "");
            if (plain != user.Password && plain != Hashed(user.Password))
            {
                return Fail("4002", "密码错误");
            }
            if (usertype != user.Usertype)
            {
                return Fail("4000", "用户类型不符");
            }
            var token = Guid.NewGuid().ToString("N");
            lock (Tokens)
            {
                Tokens.Add(token);
            }
            return Ok(new { token, bMultiCorps = user.MultiCorps });
        }

        /// <summary>
        /// 税局查验页：回显表单字段与请求头，并设置会话 cookie
        /// </summary>
        private PlatformResponse VatCheck(PlatformRequest req)
        {
            var form = HttpUtility.ParseQueryString(req.Body ?? "");
            var fields = form.AllKeys.Where(k => k != null).ToDictionary(k => k, k => form[k]);
            var reply = Json(new { key1 = "001", fields, contentType = req.Headers["Content-Type"] });
            reply.Headers["Set-Cookie"] = "JSESSIONID=" + Math.Abs((req.Body ?? "").GetHashCode());
            return reply;
        }

        /// <summary>
        /// 与客户端相同的 DES 参数加密 MQ 地址并转 Base64
        /// </summary>
        private static string EncryptMqUri(string uri)
        {
            using (var des = new DESCryptoServiceProvider())
            {
                des.Key = Encoding.UTF8.GetBytes("<DESKEY>");
                des.IV = Encoding.UTF8.GetBytes("ivpk2017");
                des.Mode = CipherMode.CBC;
                des.Padding = PaddingMode.PKCS7;
                var data = Encoding.UTF8.GetBytes(uri);
                return Convert.ToBase64String(des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// 无填充 RSA 解密（客户端用 RsaEngine 直接加密）
        /// </summary>
        private string Decrypt(string hex)
        {
            var c = ToBig(StringToBytes(hex));
            var m = BigInteger.ModPow(c, ToBig(rsa.D), ToBig(rsa.Modulus));
            var bytes = m.ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
            return Encoding.UTF8.GetString(bytes);
        }

        private static string Hashed(string password)
        {
            using (var sha1 = new SHA1Managed())
            {
                var h = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(password ?? ""))).Replace("-", "").ToLower();
                return new string(h.Reverse().ToArray());
            }
        }

        private static BigInteger ToBig(byte[] bigEndian)
        {
            return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
        }

        private static byte[] StringToBytes(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        private static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }
    }
}
