/*
 * Holds the shared token state that TokenBase reads and writes: TaxAddress, Ymbb, token and
 * IsSendToken. It runs token strategies by filling TokenActionList with Func<bool> delegates under
 * EVNOLIO.YYTaxDevice.CertLock and invoking them in order until one returns true. The
 * *FromPipeLine helpers wrap certificate operations (client hello, client auth, password check,
 * signing, cert info) in request envelopes. They serialize each envelope to JSON, send it through
 * GettokenPipeClient and hand back its ResponseData. The private FirstLogin, Querymm and
 * SeconLogin build RestSharp requests against the deduction platform and parse replies wrapped in
 * parentheses.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using RestSharp;
using System.Threading;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models.GetTokenModel;
using peldavik.windows.dzfp.Net.Rest;
using System.Text;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    public static class TaxMechToken
    {
        private static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        private static Mutex mutex = new Mutex(false, "MutexCer");

        public static string TaxAddress = "";
		//接口用的版本号， 升级需要修改 2025年环境导致版本号必须要大于124
        public static string Ymbb = "4.0.1.5";
        /// <summary>
        /// Captures everything between the first "(" and the last ")" on one line. For example,
        /// cb({"key1":"03"}) yields {"key1":"03"}. This strips the callback wrapper so the rest
        /// parses as JSON.
        /// </summary>
        private const string RESPONSE_PATTERN = "(?<=\\()(.*)(?=\\))";
        /// <summary>
        /// TokenBase.SeconLoginTax checks this on success. When it is true, the token is also sent
        /// through PrivateApi.SendToken and ChangeAuth true is broadcast. The token is stored in
        /// token either way.
        /// </summary>
        public static bool IsSendToken = true;
        /// <summary>
        /// Cleared by GetTokenFromTax before its strategy runs. It is set by TokenBase's second
        /// login when key1 is "03".
        /// </summary>
        public static string token = "";
        #region 抵扣平台接口获取token
        /// <summary>
        /// When the content type names GBK, the body is decoded again from the raw bytes with the
        /// gbk code page in place of response.Content. Then the wrapped JSON is extracted. If the
        /// result deserializes to null, the raw content is logged and null is returned.
        /// </summary>
        private static JObject ParseResponseBody(IRestResponse response)
        {

            var content = response.Content;
            var bytes = response.RawBytes;
            if (response.ContentType.Contains(ContentType.GBK))
            {
                content = Encoding.GetEncoding("gbk").GetString(bytes);
            }

            var regex = new Regex(RESPONSE_PATTERN);
            content = regex.Match(content).Groups[0].Value;

            var obj = JsonConvert.DeserializeObject<JObject>(content);
            if (obj == null)
            {
                logger.Error($"ParseResponseBody failed:{response.Content}");
            }
            
            return obj;
        }
        /// <summary>
        /// Accepts the server certificate only when there are no SSL policy errors.
        /// </summary>
        private static bool RemoteCertificateValidate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            return error == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Gets the base URL from NetHelper.GetDomainPort on the request's resource plus
        /// AppConfigHelper.GetBaseUrl. Returns null when NetHelper.IsBadResponse flags the reply;
        /// otherwise it returns the parsed body. Callers treat null as failure.
        /// </summary>
        private static JObject ExecuteRequest(RestRequest request)
        {
            // This callback lives on ServicePointManager, so it covers every HTTPS call in the
            // process that uses ServicePointManager, not only this request.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
            TLSVersionHelper.SetTlsVersion();
            string domain, port;
            NetHelper.GetDomainPort(request.Resource, out port, out domain);
            var client = new RestClient(AppConfigHelper.GetInstance().GetBaseUrl(port, domain));
            var response = client.Execute(request);
            if (NetHelper.IsBadResponse(response))
            {
                return null;
            }
            return ParseResponseBody(response);
        }

        /// <summary>
        /// Sends the CLIENT-HELLO step. The version comes from AppConfigHelper.Ymbb, not the static
        /// Ymbb field, the configured Nsrsbh goes in as cert, and a sign header is added. Returns
        /// the parsed reply or null.
        /// </summary>
        private static JObject FirstLogin( string clientHello)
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
        /// Returns true with page and ts filled from the reply. A null reply or any exception,
        /// including a missing "page" or "ts" key whose null ToString throws, returns false with
        /// both outputs null.
        /// </summary>
        private static bool Querymm(string nsrsbh, out string page, out string ts)
        {
            try
            {
                logger.Info("登录抵扣平台Querymm");
                var request = new RestRequest("SbsqWW/querymm.do", Method.POST);
                request.AddParameter("funType", "01");
                request.AddParameter("cert", nsrsbh);
                var responseBody = ExecuteRequest(request);
                if (responseBody == null)
                {
                    logger.Error("登录抵扣平台Querymm responseBody == null");
                    page = null;
                    ts = null;
                    return false;
                }

                page = responseBody["page"].ToString();
                ts = responseBody["ts"].ToString();
                return true;

            }
            catch (Exception ex)
            {
                logger.Error($"登录抵扣平台Querymm Exception:" +
                    $"Message: {ex.Message}{Environment.NewLine}" +
                    $"StackTrace: {ex.StackTrace}{Environment.NewLine}" +
                    $"InnerException: {ex.InnerException}");
            }
            page = null;
            ts = null;
            return false;
        }

        /// <summary>
        /// retryTime counts down on every retry and stops below zero, so the default of 2 allows
        /// three attempts (2, 1, 0). A null reply ends the method at once without retrying. key1
        /// "03" forwards key2 as the token. Any other code, including "00", retries with the same
        /// inputs.
        /// </summary>
        private static void SeconLogin(string nsrsbh, string clientAuthCode, string serverRandom, int retryTime = 2)
        {
            if (retryTime < 0)
            {
                logger.Error("登录抵扣平台第二次登录失败，已重试三次...");
                return;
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
                return;
            }
            var key1 = responseBody["key1"].ToString();
            if (key1.Equals("00"))
            {
                var key2 = responseBody["key2"].ToString();
                logger.Error($"登录抵扣平台第二次登录返回码:key1 == 00， {key2}");
                SeconLogin(nsrsbh, clientAuthCode, serverRandom, retryTime - 1);
                return;
            }
            if (key1.Equals("03"))
            {
                var token = responseBody["key2"].ToString();
                PrivateApi.SendToken(token);
                responseBody["key4"].ToString();
                return;
            }
            var value = ((JObject)responseBody).ToString();
            logger.Error($"登录抵扣平台第二次登录返回码:key1=={key1}, key2=={value}");
            SeconLogin(nsrsbh, clientAuthCode, serverRandom, retryTime - 1);
        }
        #endregion
        //委托管理器
        private static List<Func<bool>> TokenActionList = new List<Func<bool>>();
        /// <summary>
        /// Runs only the TokenLocalHost.GetTokenFromTax path. The lock covers both resetting token
        /// and running the list, so two callers cannot interleave.
        /// </summary>
        public static void GetTokenFromTax()
        {
            lock (EVNOLIO.YYTaxDevice.CertLock) {
                TokenActionList.Clear();
                token = "";
                //token方案走税控服务器
                TokenActionList.Add(() => { return new TokenLocalHost().GetTokenFromTax(); });
                //然后获取token
                StartTokenAction();
            }


        }
        /// <summary>
        /// Replaces the strategy list with the local-host and pipe-line paths, under the
        /// certificate lock, so concurrent callers do not interleave list changes.
        /// </summary>
        public static void GetToken()
        {
            lock (EVNOLIO.YYTaxDevice.CertLock) {
                TokenActionList.Clear();
                // Order matters: TokenPipeLine runs only when the local-host strategy returns
                // false.
                TokenActionList.Add(() => { return new TokenLocalHost().GetToken(); });
                TokenActionList.Add(() => { return new TokenPipeLine().GetToken(); });
                //然后获取token
                StartTokenAction();
            }
        }

        /// <summary>
        /// Invokes the delegates in list order and stops at the first true. An empty list does
        /// nothing. An exception from a strategy propagates and skips the ones after it.
        /// </summary>
        public static void StartTokenAction()
        {
            foreach (var func in TokenActionList)
            {
                if (func.Invoke())
                {
                    break;
                }
            }
        }

        /// <summary>
        /// The as cast yields null when the pipe reply is empty or its ResponseData is not a
        /// string.
        /// </summary>
        public static string ClientHelloFromPipeLine()
        {
            var data = new ClientHelloRequest();
            data.RequestData = new ClientHelloRequestData() { Capassword = AppConfigHelper.GetInstance().Setting.CaPassword };
            return GettokenFromPipeLine<ClientHelloRequestData>(data) as string;
        }

        public static string ClientAuthFromPipeLine(string serverPacket)
        {
            var data = new ClientAuthRequest();
            data.RequestData = new ClientAuthRequestData()
            {
                Capassword = AppConfigHelper.GetInstance().Setting.CaPassword,
                ServerPacket = serverPacket
            };
            return GettokenFromPipeLine<ClientAuthRequestData>(data) as string;
        }

        /// <summary>
        /// A null reply makes o.ToString() throw inside the try. Like a malformed reply, this is
        /// logged and null is returned.
        /// </summary>
        public static CheckZSMMResult CheckZSMMFromPipeLine(string nsrsbh, string pwd)
        {
            var data = new CheckZSMMRequest();
            data.RequestData = new CheckZSMMRequestData()
            {
                Capassword = pwd,
                Nsrsbh = nsrsbh
            };

            var o = GettokenFromPipeLine<CheckZSMMRequestData>(data);
            CheckZSMMResult result = null;
            try
            {
                result = JsonConvert.DeserializeObject<CheckZSMMResult>(o.ToString());
            }
            catch (Exception ex)
            {
                logger.Error($"CheckZSMMResult Exception:" +
                     $"Message: {ex.Message}{Environment.NewLine}" +
                     $"StackTrace: {ex.StackTrace}{Environment.NewLine}" +
                     $"InnerException: {ex.InnerException}");

            }
            return result;
        }

        /// <summary>
        /// Sends plainData with the algorithm and flag to the pipe server for signing. Returns the
        /// signature string, or null when the reply is empty or not a string.
        /// </summary>
        public static string SignDataromPipeLine(string plainData, string signAlg, string dwFlag)
        {
            var data = new SignDataRequest();
            data.RequestData = new SignDataRequestData()
            {
                PlainData = plainData,
                SignAlg = signAlg,
                DwFlag = dwFlag
            };
            return GettokenFromPipeLine<SignDataRequestData>(data) as string;
        }

        /// <summary>
        /// The envelope is sent without any RequestData set.
        /// </summary>
        public static string GetCertInfoFromPipeLine()
        {
            return GettokenFromPipeLine<GetCertInfoRequestData>(new GetCertInfoRequest()) as string;
        }

        /// <summary>
        /// Serializes the whole envelope, RequestData included, as one JSON message. The
        /// null-conditional returns null when GettokenPipeClient.GetToken gets an empty reply.
        /// </summary>
        public static object GettokenFromPipeLine<T>(GetTokenRequest<T> requestData) where T : RequestData
        {

            return GettokenPipeClient.GetToken(JsonConvert.SerializeObject(requestData))?.ResponseData;
        }
    }
}
