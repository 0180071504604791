using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.ServiceProcess;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using GalaSoft.MvvmLight.Messaging;
using peldavik.windows.dzfp.Common.Helpers;
using EVNOLIO;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    /// <summary>
    /// Token provider that uses the local certificate service rather than another source; the
    /// first-login and second-login calls come from TokenBase.
    /// </summary>
    public class TokenLocalHost : TokenBase
    {
        /// <summary>
        /// Takes the Tax path, which reads the password from TaxcardPwd and reports progress
        /// through "StartAuth" and "ChangeAuth" messages.
        /// </summary>
        public override bool GetTokenFromTax()
        {
            return this.GetTokenFromLocalhostTax();
        }

        /// <summary>
        /// 通过本地服务获取令牌
        /// </summary>
        /// <returns></returns>
        public override bool GetToken()
        {
            return this.GetTokenFromLocalhost();
        }

        /// <summary>
        /// 获取randomN(验签客户端hello接口)
        /// </summary>
        /// <returns></returns>
        public string ClientHelloFromLocalhost(string alg)
        {
            string url = "api/clientHello";
            string requestbody="";
            if (alg=="0")
            {
                requestbody = "authType=0&dwProvType=1";

            }
            else
            {
                requestbody = "authType=0&dwProvType=2050&strContainer=%2F%2FSM2%2FSM2CONTAINER0002";
            }
            ClientHelloResponse response = PostFromToLocalHost<ClientHelloResponse>(url,requestbody);
            if (response != null && response.code == "0")
            {
                return response.clientHello;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取纳税人识别号(查询证书接口)
        /// </summary>
        /// <returns></returns>
        public string ReadCertInfoFromLocalhost(string alg)
        {
            string url = "api/readCertInfo ";
            string requestbody="";
            if (alg=="0")
            {
                requestbody = "certInfoNo=71&dwProvType=1";

            }
            else
            {
                requestbody = "certInfoNo=71&dwProvType=2050&strContainer=%2F%2FSM2%2FSM2CONTAINER0002";
            }
            CertInfoResponse response = PostFromToLocalHost<CertInfoResponse>(url,requestbody);
            if (response != null && response.code == "0")
            {
                logger.Info("strResult为"+response.certInfo);
                return response.certInfo;
            }
            else
            {
                  logger.Info("返回的CertInfoResponse为空");
                return null;
            }

        }
        /// <summary>
        /// 获取TOKEN
        /// </summary>
        public bool GetTokenFromLocalhost()
        {
            try
            {
                logger.Info("开始本地服务验证");
                string pwd = AppConfigHelper.GetInstance().Setting.CaPassword;
                string taxCode = AppConfigHelper.GetInstance().Setting.Nsrsbh;
                 string alg=verifyPinApi(pwd);
                string serverhello = ClientHelloFromLocalhost(alg);
                JObject responseBody = FirstLogin(serverhello);
                if (responseBody == null)
                {
                    logger.Error("登录抵扣平台第一次登录 BeforeLogin失败 responseBody == null");
                    return false;
                }

                #region 自助导入(Key1=1)
                // The indexer throws if key1 is missing; the outer catch then turns that into
                // false.
                string key1 = responseBody["key1"].ToString();
                if (key1 == "01")
                {
                    string straxCode = ReadCertInfoFromLocalhost(alg);
                    logger.Info("strResult为"+straxCode);
                    if (string.IsNullOrEmpty(straxCode))
                    {
                        logger.Info("ReadCertInfoFromLocalhost 失败");
                        return false;
                    }
                    // A certificate for a different taxpayer stops the login even when the service
                    // call itself succeeded.
                    if (straxCode != taxCode)
                    {
                        logger.Info("ReadCertInfoFromLocalhost 失败");
                        return false;
                    }
                    var key2 = responseBody["key2"].ToString();
                    var key3 = responseBody["key3"].ToString();
                    string clientPacket = ClientAuthFromLocalhost(pwd, key2, alg);
                    if (string.IsNullOrEmpty(clientPacket))
                    {
                        return false;   
                    }
                     // The value 2 is passed to the second login as given; its result is this
                     // method's result.
                     return SeconLogin(taxCode, clientPacket, key3, 2);
                }
                #endregion
                #region 已经验证过信息(Key1=0) 表示客户端已经是登录授权状态，授权信息没有过期，可直接前往步骤六
                else if (key1 == "00")
                {
                    logger.Info("key1==00:" + JsonConvert.SerializeObject(responseBody));
                    return false;
                }
                #endregion
                #region 系统异常
                else
                {
                    logger.Info("key1异常：" + JsonConvert.SerializeObject(responseBody));
                    return false;
                }
                #endregion
            }
            catch (Exception ex)
            {
                logger.Error("本地服务验证异常："+ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Same flow as GetTokenFromLocalhost, but it reads the password from TaxcardPwd, passes
        /// alg to both login calls, and on every failure path sends false under "ChangeAuth" after
        /// the initial "StartAuth" true. On success the second login's result is returned and no
        /// "ChangeAuth" is sent here.
        /// </summary>
        public bool GetTokenFromLocalhostTax()
        {
            try
            {
                logger.Info("开始本地服务验证");
                Messenger.Default.Send<bool>(true, "StartAuth");
                string pwd = AppConfigHelper.GetInstance().TaxcardPwd.CaPassword;
                logger.Info("已读取证书密码");
                string taxCode = AppConfigHelper.GetInstance().Setting.Nsrsbh;
                string alg="";
                string serverhello="";
                JObject responseBody=null;
                 Stopwatch stopwatch = new Stopwatch();

                 alg = verifyPinApi(pwd);
                 serverhello = ClientHelloFromLocalhost(alg);
                // An empty clientHello means the service call or the PIN step failed, so it stops
                // before contacting the platform.
                if(string.IsNullOrEmpty(serverhello))
                {
                    Messenger.Default.Send<bool>(false, "ChangeAuth");
                    return false;
                }
                 stopwatch.Stop();
                logger.Info("start FirstLoginTax:"+serverhello+",alg:"+alg);
                 responseBody = FirstLoginTax(serverhello,alg);
                if (responseBody == null)
                {
                    logger.Error("登录抵扣平台第一次登录 BeforeLogin失败 responseBody == null");
                    Messenger.Default.Send<bool>(false, "ChangeAuth");
                    return false;
                }

                #region 自助导入(Key1=1)
                string key1 = responseBody["key1"].ToString();
                if (key1 == "01")
                {
                     string straxCode ="";
                    logger.Info("开始访问证书Chinatax");
                    straxCode = ReadCertInfoFromLocalhost(alg);
                    if (string.IsNullOrEmpty(straxCode))
                    {
                        logger.Info("ReadCertInfoFromLocalhost 失败");
                        Messenger.Default.Send<bool>(false, "ChangeAuth");
                        return false;
                    }
                    if (straxCode != taxCode)
                    {
                        logger.Info("ReadCertInfoFromLocalhost 失败");
                        Messenger.Default.Send<bool>(false, "ChangeAuth");
                        return false;
                    }
                    var key2 = responseBody["key2"].ToString();
                    var key3 = responseBody["key3"].ToString();
                    string clientPacket = ClientAuthFromLocalhost(pwd, key2, alg);
                    if (string.IsNullOrEmpty(clientPacket))
                    {
                        Messenger.Default.Send<bool>(false, "ChangeAuth");
                        return false;   
                    }
                     return SeconLoginTax(taxCode, clientPacket, key3,alg,2);
                }
                #endregion
                #region 已经验证过信息(Key1=0) 表示客户端已经是登录授权状态，授权信息没有过期，可直接前往步骤六
                else if (key1 == "00")
                {
                    logger.Info("key1==00:" + JsonConvert.SerializeObject(responseBody));
                    Messenger.Default.Send<bool>(false, "ChangeAuth");
                    return false;
                }
                #endregion
                #region 系统异常
                else
                {
                    logger.Info("key1异常：" + JsonConvert.SerializeObject(responseBody));
                    Messenger.Default.Send<bool>(false, "ChangeAuth");
                    return false;
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The stack trace goes to the logger as an extra argument next to the message.
                logger.Error("本地服务验证异常："+ex.Message,"stacktrace："+ex.StackTrace);
                Messenger.Default.Send<bool>(false, "ChangeAuth");
                return false;
            }
        }

        /// <summary>
        /// 获取clientAuth返回的key的信息
        /// </summary>
        public string ClientAuthFromLocalhost(string pwd, string serverhello, string alg)
        {
            string url = "api/clientAuth";
            string requestbody ="";
            if (alg=="0")
            {
                requestbody = "password=" + pwd + "&serverHello=" + Uri.EscapeDataString(serverhello) +"&dwProvType=1";

            }
            else
            {
                requestbody = "password=" + pwd + "&serverHello=" + Uri.EscapeDataString(serverhello) +"&dwProvType=2050&strContainer=%2F%2FSM2%2FSM2CONTAINER0002";
            }
            ClientAuthResponse response = PostFromToLocalHost<ClientAuthResponse>(url,requestbody);
            if (response != null && response.code == "0")
            {
                return response.clientAuth;
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// Returns NoService when no service named CHINATAX_CRYPT is found. Otherwise it asks for
        /// the service to start, waiting up to one minute, and then reports Running only if the
        /// controller's Status reads Running.
        /// </summary>
        public static ChinaTaxServiceStatus CheckIsChinataxServiceStarted()
        {
            var sc = ProgramHelper.GetService("CHINATAX_CRYPT");
            if (sc == null)
            {
                logger.Info($"CHINATAX_CRYPT is not installed");
                return ChinaTaxServiceStatus.NoService;
            }
            // The result of the start attempt is ignored; only the status check that follows
            // decides the return value.
            ProgramHelper.StartServiceByName("CHINATAX_CRYPT", new TimeSpan(0, 1, 0));
            if (sc.Status != ServiceControllerStatus.Running)
            {
                logger.Info($"CHINATAX_CRYPT is not running");
                return ChinaTaxServiceStatus.UnRuning;
            }
            return ChinaTaxServiceStatus.Running;
        }

        public T PostFromToLocalHost<T>(string url,string requestbody) where T : new ()
        {
            lock (YYTaxDevice.CertLock)
            {
                try
                {
                    logger.Info("访问Chinatax"+url);
                    // ServerCertificateValidationCallback is a process-wide delegate, so each
                    // added handler also runs for every other HTTPS request made through
                    // ServicePointManager.
                    ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
                    peldavik.windows.dzfp.Net.Rest.TLSVersionHelper.SetTlsVersion();
                    CheckIsChinataxServiceStarted();
                    ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
                    peldavik.windows.dzfp.Net.Rest.TLSVersionHelper.SetTlsVersion();
                    T responseobj = peldavik.windows.dzfp.Net.Rest.NetHelper.HttpWebRequestByPostRebex<T>("https://127.0.0.1:28000/" + url,requestbody);
                    logger.Info("从本地服务gettoken，url:" + url+ "  data:" + JsonConvert.SerializeObject(responseobj));
                    return  responseobj;
                }
                catch (Exception ex)
                {
                    logger.Info("访问"+url+"出现问题:"+ex.ToString());
                    return default(T);
                }
            }
        }

        /// <summary>
        /// One static NLog logger shared by all instances and by the static service check.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

       


        private bool RemoteCertificateValidate(object sender, X509Certificate cert, X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            // 仅额外信任本地服务的证书
            if (error == SslPolicyErrors.None)
            {
                return true;
            }
            var request = sender as HttpWebRequest;
            return request != null && request.RequestUri != null && request.RequestUri.IsLoopback;
        }
        /// <summary>
        /// Decides the certificate mode by first trying the PIN against the SM2 container
        /// (dwProvType=2050). Code "0" returns "1", meaning SM2. Code "60", a null response, or a
        /// message containing "验证口令失败" returns "0". Any other error code retries with dwProvType=1,
        /// ignores that reply and returns "0".
        /// </summary>
        public string verifyPinApi(string pwd)
        {
            string strContainer="%2F%2FSM2%2FSM2CONTAINER0002";
           string url="api/verifyPin";
            string Body="password=" + pwd + "&dwProvType=2050&strContainer="+strContainer;
            logger.Info("verifyPinApi的strContainer为" + strContainer);
            VerifyPinResponse response = PostFromToLocalHost<VerifyPinResponse>(url,Body);
            logger.Info("api/verifyPin:返回结果" + response?.msg + "____" + response?.code);
            #region 验证签名口令 判断是国密还是密码
            if (response != null && response.code != "0" && response.code != "60" )
            {
                if (!response.msg.Contains("验证口令失败"))
                {
                    string Body2="password=" + pwd + "&dwProvType=1";
                    // This reply is discarded; the call only makes the service run the PIN check
                    // in the dwProvType=1 mode.
                    PostFromToLocalHost<VerifyPinResponse>(url,Body2);
                    return "0";	//立即返回
                }
            }
            else if(response != null && response.code=="0")
            {
                return "1";
            }
            #endregion
            return "0";	//立即返回
        }
    }

        /// <summary>
        /// Property names are lowercase so the JSON fields map by name; callers treat code "0" as
        /// success.
        /// </summary>
        public class ClientHelloResponse
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string clientHello { get; set; }
    }
     /// <summary>
     /// Only code and msg are read, by verifyPinApi to choose the mode.
     /// </summary>
     public class VerifyPinResponse
    {
        public string code { get; set; }
        public string msg { get; set; }
    }
     /// <summary>
     /// clientAuth holds the packet passed to the second login.
     /// </summary>
     public class ClientAuthResponse
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string clientAuth { get; set; }
    }
     /// <summary>
     /// certInfo holds the field chosen by certInfoNo, compared with the configured taxpayer
     /// number.
     /// </summary>
     public class CertInfoResponse{
        public string code { get; set; }
        public string msg { get; set; }
        public string certInfo { get; set; }
     }
}
