/*
 * Implements two login handshakes that both end by storing a token in TaxMechToken.token. The
 * private-API pair, FirstLogin and SeconLogin, sends RestSharp parameters plus a sign header
 * through ExecuteRequest to a configured base URL. The tax pair, FirstLoginTax and SeconLoginTax,
 * posts hand-built form bodies through PostFromToTax to TaxMechToken.TaxAddress. Both pairs parse
 * replies wrapped in parentheses with ParseResponseBody. The abstract GetToken and GetTokenFromTax
 * overrides here only return true.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using RestSharp;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models.GetTokenModel;
using peldavik.windows.dzfp.Net.Rest;
using GalaSoft.MvvmLight.Messaging;
namespace peldavik.windows.dzfp.GatherEinvoice
{
    public class TokenBase : TokenAbstract
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Takes the text between the first "(" and the last ")" on a line. For example,
        /// cb({"a":1}) gives {"a":1}.
        /// </summary>
        private const string RESPONSE_PATTERN = "(?<=\\()(.*)(?=\\))";
        public JObject FirstLogin(string clientHello)
        {
            logger.Info("第一次登录抵扣平台获取随机码");
            var request = new RestRequest("vatcheck/privateapi/login/first", Method.POST);
            var ymbb = AppConfigHelper.GetInstance().Ymbb;
            request.AddParameter("ymbb", ymbb);
            request.AddParameter("type", "CLIENT-HELLO");
            request.AddParameter("clientHello", clientHello);
            request.AddParameter("cert", AppConfigHelper.GetInstance().Setting.Nsrsbh);
            request.AddHeader("sign", SignUtils.Sign());
            return ExecuteRequest(request);
        }

        /// <summary>
        /// Builds the base URL from the request's resource through NetHelper and AppConfigHelper.
        /// Returns null for a bad response; otherwise it returns the parsed body.
        /// </summary>
        private JObject ExecuteRequest(RestRequest request)
        {
            ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
            TLSVersionHelper.SetTlsVersion();
            string domain, port;
            NetHelper.GetDomainPort(request.Resource, out port, out domain);
            var bu = AppConfigHelper.GetInstance().GetBaseUrl(port, domain);
            var client = new RestClient(bu);
            var response = client.Execute(request);
            if (NetHelper.IsBadResponse(response))
            {
                return null;
            }
            return ParseResponseBody(response);
        }

        private bool RemoteCertificateValidate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }
        /// <summary>
        /// Same extraction as in TaxMechToken, but it also logs the whole raw content at info level
        /// before parsing.
        /// </summary>
        private JObject ParseResponseBody(IRestResponse response)
        {

            var content = response.Content;
            var bytes = response.RawBytes;
            if (response.ContentType.Contains(ContentType.GBK))
            {
                content = Encoding.GetEncoding("gbk").GetString(bytes);
            }

            var regex = new Regex(RESPONSE_PATTERN);
            content = regex.Match(content).Groups[0].Value;
            logger.Info("从税局firstLogin接口返回" + response.Content);
            var obj = JsonConvert.DeserializeObject<JObject>(content);
            if (obj == null)
            {
                logger.Error($"ParseResponseBody failed:{response.Content}");
            }

            return obj;
        }

        /// <summary>
        /// Builds a raw form body by string concatenation. clientHello is URL-encoded, so a base64
        /// plus sign reaches the server as itself; alg is not encoded.
        /// </summary>
        public JObject FirstLoginTax(string clientHello, string alg)
        {
            var certpass = AppConfigHelper.GetInstance().TaxcardPwd.CaPassword;
            var nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh;
            var ymbb = AppConfigHelper.GetInstance().Ymbb;
			//ymbb版本12以下的又大于1.2.4.15 修改 税控登录第一次的time的参数请求错误 
            ymbb = TaxMechToken.Ymbb;
            string reqUrl = "NSbsqWW/login.do";
            string reqFromdata = "type=CLIENT-HELLO" + "&clientHello=" + Uri.EscapeDataString(clientHello) + "&alg=" + alg + "&ymbb=" + ymbb;
            return PostFromToTax(reqUrl, reqFromdata);


        }
        /// <summary>
        /// Asks PrivateApi.GetTaxSignKey for a key for the full URL and logs only whether one came
        /// back. The POST is sent in both cases.
        /// </summary>
        public JObject PostFromToTax(string url, string requestbody)
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
            TLSVersionHelper.SetTlsVersion();
            string callbackaddress = TaxMechToken.TaxAddress;
            string taxurl = callbackaddress + "/" + url;
            logger.Info("获取密钥的URL为" + taxurl);
            SignKeyResult al = PrivateApi.GetTaxSignKey(taxurl);
            logger.Info("getpair:" + (al != null ? "ok" : "null"));
            var request = new RestRequest(url, Method.POST);
            request.AddHeader("X-Requested-With", "XMLHttpRequest");
            // The body string is sent as it is with the form content type. RestSharp does not
            // encode it further, so callers must escape values themselves.
            request.AddParameter("application/x-www-form-urlencoded", requestbody, ParameterType.RequestBody);
            // TaxAddress plus the relative url resolves to the same address logged above as
            // taxurl.
            var client = new RestClient(callbackaddress);
            var response = client.Execute(request);
            if (NetHelper.IsBadResponse(response))
            {
                return null;
            }
            return ParseResponseBody(response);
        }
        /// <summary>
        /// Same countdown as SeconLogin: a retryTime of 2 gives up to three attempts. Each dead end
        /// (retries used up or a null reply) broadcasts ChangeAuth false and returns false. key1
        /// "03" stores key2 as the token. When IsSendToken is true, it also sends the token and
        /// broadcasts ChangeAuth true.
        /// </summary>
        public bool SeconLoginTax(string nsrsbh, string clientAuthCode, string serverRandom, string alg, int retryTime = 2)
        {
            if (retryTime < 0)
            {
                logger.Error("登录抵扣平台第二次登录失败，已重试三次...");
                Messenger.Default.Send<bool>(false, "ChangeAuth");
                return false;
            }

            var ymbb = AppConfigHelper.GetInstance().Ymbb;
			//ymbb版本12以下的又大于1.2.4.15 修改 税控登录第一次的time的参数请求错误 
            ymbb = TaxMechToken.Ymbb;
            // The current time in epoch milliseconds is sent as the currdate field.
            var currDate = DateTimeToInt(DateTime.Now);
            // clientAuthCode and serverRandom are escaped because base64 may contain + or /. alg,
            // nsrsbh, ymbb and currdate are appended raw, and password is sent empty.
            string requestbody = "type=CLIENT-AUTH" + "&clientAuthCode=" + Uri.EscapeDataString(clientAuthCode) + "&serverRandom=" + Uri.EscapeDataString(serverRandom) + "&alg=" + alg + "&password=&cert=" + nsrsbh + "&ymbb=" + ymbb + "&currdate=" + currDate;
            string url = "NSbsqWW/login.do";
            var responseBody = PostFromToTax(url, requestbody);
            if (responseBody == null)
            {
                logger.Error("登录抵扣平台第二次登录 SeconLogin失败 responseBody == null");
                Messenger.Default.Send<bool>(false, "ChangeAuth");
                return false;
            }
            var key1 = responseBody["key1"].ToString();
            if (key1.Equals("00"))
            {
                var key2 = responseBody["key2"].ToString();
                logger.Error($"登录抵扣平台第二次登录返回码:key1 == 00， {key2}");
                return SeconLoginTax(nsrsbh, clientAuthCode, serverRandom, alg, retryTime - 1);

            }
            if (key1.Equals("03"))
            {
                var token = responseBody["key2"].ToString();
                logger.Info("成功获取税局token");
                TaxMechToken.token = token;
                if (TaxMechToken.IsSendToken)
                {
                    logger.Info("开始发送token");
                    PrivateApi.SendToken(token);
                    Messenger.Default.Send<bool>(true, "ChangeAuth");
                }

                responseBody["key4"].ToString();
                return true;
            }
            // Any code other than "00" or "03" logs the whole reply and retries with the same
            // inputs.
            var value = ((JObject)responseBody).ToString();
            logger.Error($"登录抵扣平台第二次登录返回码:key1=={key1}, key2=={value}");
            return SeconLoginTax(nsrsbh, clientAuthCode, serverRandom, alg, retryTime - 1);
        }
        //类型 java日期格式
        public static string DateTimeToInt(DateTime datetime)
        {
            long unixtime = 0;
            DateTime dateStart = new DateTime(1970, 1, 1);
            TimeSpan sp = DateTime.Now.ToUniversalTime() - dateStart;
            unixtime = (long)(sp.TotalMilliseconds + 0.5);
            return unixtime.ToString();
        }
        /// <summary>
        /// A null reply returns false without retrying. "00" and unknown codes retry, allowing
        /// three attempts with the default of 2. "03" stores key2 in TaxMechToken.token, sends it,
        /// and returns true.
        /// </summary>
        public bool SeconLogin(string nsrsbh, string clientAuthCode, string serverRandom, int retryTime = 2)
        {
            if (retryTime < 0)
            {
                logger.Error("登录抵扣平台第二次登录失败，已重试三次...");
                return false;
            }
            logger.Info("第二次登录抵扣平台获取token");
            var request = new RestRequest("vatcheck/privateapi/login/second", Method.POST);
            var ymbb = AppConfigHelper.GetInstance().Ymbb;
            request.AddParameter("ymbb", ymbb);
            request.AddParameter("type", "CLIENT-AUTH");
            request.AddParameter("clientAuthCode", clientAuthCode);
            request.AddParameter("serverRandom", serverRandom);
            request.AddParameter("password", "");
            request.AddParameter("cert", nsrsbh);
            request.AddHeader("sign", SignUtils.Sign());
            var responseBody = ExecuteRequest(request);

            if (responseBody == null)
            {
                logger.Error("登录抵扣平台第二次登录 SeconLogin失败 responseBody == null");
                return false;
            }
            var key1 = responseBody["key1"].ToString();
            if (key1.Equals("00"))
            {
                var key2 = responseBody["key2"].ToString();
                logger.Error($"登录抵扣平台第二次登录返回码:key1 == 00， {key2}");
                return SeconLogin(nsrsbh, clientAuthCode, serverRandom, retryTime - 1);
            }
            if (key1.Equals("03"))
            {
                var token = responseBody["key2"].ToString();
                TaxMechToken.token = token;
                PrivateApi.SendToken(token);
                responseBody["key4"].ToString();
                return true;
            }
            var value = ((JObject)responseBody).ToString();
            logger.Error($"登录抵扣平台第二次登录返回码:key1=={key1}, key2=={value}");
            return SeconLogin(nsrsbh, clientAuthCode, serverRandom, retryTime - 1);
        }

        /// <summary>
        /// Reports success unconditionally, so a list strategy built on this would stop
        /// StartTokenAction here.
        /// </summary>
        public override bool GetToken()
        {
            return true;
        }

        public override bool GetTokenFromTax()
        {
            return true;
        }
    }
}
