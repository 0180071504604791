/*
 * Gets a login token through a local pipe client in a fixed handshake. A hello packet from the
 * pipe goes to a first login, and when the reply's key1 is "01" the certificate's tax code is read
 * and checked against the configured Nsrsbh. The reply's key2 is then answered with a client-auth
 * packet, which goes with key3 to a second login. Two parallel flows run this sequence, one
 * through the Tax variants of the base login calls and one through the plain ones, and both report
 * failure as false.
 */
using System;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using peldavik.windows.dzfp.Contract.Models.GetTokenModel;
using peldavik.windows.dzfp.Common.Helpers;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    public class TokenPipeLine : TokenBase
    {
        /// <summary>
        /// Routes the base class's tax entry point to the Tax variant of the pipe handshake.
        /// </summary>
        public override bool GetTokenFromTax()
        {
            return this.GetTokenFromPipeLineTax();
        }

        /// <summary>
        /// 通过OXC组件获取令牌
        /// </summary>
        /// <returns></returns>
        public override bool GetToken()
        {
            // Runs the plain flow, which differs from GetTokenFromPipeLineTax only in which login
            // calls it makes and what it passes to them.
            return this.GetTokenFromPipeLine();
        }

        /// <summary>
        /// One logger is shared by all instances, and both flows log their steps and failures
        /// through it.
        /// </summary>
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// pipeline获取token
        /// </summary>
        /// <returns></returns>
        public bool GetTokenFromPipeLineTax()
        {
            // Any exception is logged by its message and turned into false. This includes a reply
            // with no key1 or key2, where the JObject indexer gives null and ToString throws.
            try
            {
                logger.Info("开始OXC组件验证");
                string pwd = AppConfigHelper.GetInstance().Setting.CaPassword;
                string taxCode = AppConfigHelper.GetInstance().Setting.Nsrsbh;
                string serverhello = ClientHelloFromPipeLine();
                // The "0" argument is passed only in this Tax flow, while GetTokenFromPipeLine
                // calls FirstLogin with the hello packet alone.
                JObject responseBody = FirstLoginTax(serverhello,"0");
                if (responseBody == null)
                {
                    logger.Error("登录抵扣平台第一次登录 BeforeLogin失败 responseBody == null");
                    return false;
                }

                #region 自助导入(Key1=1)
                // key1 picks the branch: "01" continues the handshake, and "00" or any other value
                // ends it with false after the whole reply is logged.
                string key1 = responseBody["key1"].ToString();
                if (key1 == "01")
                {
                    string straxCode = GetCertInfoFromPipeLine();
                    // The pipe must return a tax code for the certificate. A null or empty value
                    // stops the flow here, and so does a non-string reply, which the cast turns
                    // into null.
                    if (string.IsNullOrEmpty(straxCode))
                    {
                        logger.Info("ReadCertInfoFromLocalhost 失败");
                        return false;
                    }
                    // This is an ordinal, case-sensitive match against the configured Nsrsbh, so a
                    // certificate for another taxpayer fails with the same log message as a failed
                    // read.
                    if (straxCode != taxCode)
                    {
                        logger.Info("ReadCertInfoFromLocalhost 失败");
                        return false;
                    }
                    var key2 = responseBody["key2"].ToString();
                    var key3 = responseBody["key3"].ToString();
                    // key2 is sent to the pipe as the server packet for client auth, and key3 is
                    // passed unchanged to the second login along with the resulting packet.
                    string clientPacket = ClientAuthFromPipeLine(key2);
                    if (string.IsNullOrEmpty(clientPacket))
                    {
                        return false;
                    }
                    // The second login's result is the result of the whole flow. Here it also gets
                    // "0" and 2, where the plain flow passes only 2.
                    return SeconLoginTax(taxCode, clientPacket, key3, "0",2);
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
                logger.Error("OXC组件验证异常："+ex.Message);
                return false;
            }
        }

        public bool GetTokenFromPipeLine()
        {
            try
            {
                logger.Info("开始OXC组件验证");
                string pwd = AppConfigHelper.GetInstance().Setting.CaPassword;
                string taxCode = AppConfigHelper.GetInstance().Setting.Nsrsbh;
                string serverhello = ClientHelloFromPipeLine();
                // Same sequence as GetTokenFromPipeLineTax, but it calls FirstLogin and
                // SeconLogin, which take no "0" argument.
                JObject responseBody = FirstLogin(serverhello);
                if (responseBody == null)
                {
                    logger.Error("登录抵扣平台第一次登录 BeforeLogin失败 responseBody == null");
                    return false;
                }

                #region 自助导入(Key1=1)
                string key1 = responseBody["key1"].ToString();
                if (key1 == "01")
                {
                    string straxCode = GetCertInfoFromPipeLine();
                    if (string.IsNullOrEmpty(straxCode))
                    {
                        logger.Info("ReadCertInfoFromLocalhost 失败");
                        return false;
                    }
                    if (straxCode != taxCode)
                    {
                        logger.Info("ReadCertInfoFromLocalhost 失败");
                        return false;
                    }
                    var key2 = responseBody["key2"].ToString();
                    var key3 = responseBody["key3"].ToString();
                    string clientPacket = ClientAuthFromPipeLine(key2);
                    if (string.IsNullOrEmpty(clientPacket))
                    {
                        return false;
                    }
                    return SeconLogin(taxCode, clientPacket, key3, 2);
                }
                #endregion
                #region 已经验证过信息(Key1=0) 表示客户端已经是登录授权状态，授权信息没有过期，可直接前往步骤六
                else if (key1 == "00")
                {
                    logger.Info("key1==00:"+JsonConvert.SerializeObject(responseBody));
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
                logger.Error("OXC组件验证异常："+ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 请求clientauth get
        /// </summary>
        /// <param name="serverPacket"></param>
        /// <returns></returns>
        public string ClientAuthFromPipeLine(string serverPacket)
        {
            // Pairs the configured CA password with key2 from the first login reply, sent as the
            // server packet.
            ClientAuthRequest requestData = new ClientAuthRequest()
            {
                RequestData = new ClientAuthRequestData()
                {
                    Capassword = AppConfigHelper.GetInstance().Setting.CaPassword,
                    ServerPacket = serverPacket
                }
            };
            // A non-string response becomes null, which both handshake flows treat as failure.
            return GettokenFromPipeLine(requestData) as string;
        }
        /// <summary>
        /// 请求clienthello get
        /// </summary>
        /// <returns></returns>
        public string ClientHelloFromPipeLine()
        {
            // Only the CA password is sent. The returned hello string goes as is to the first
            // login.
            ClientHelloRequest requestData = new ClientHelloRequest()
            {
                RequestData = new ClientHelloRequestData()
                {
                    Capassword = AppConfigHelper.GetInstance().Setting.CaPassword
                }
            };
            return GettokenFromPipeLine(requestData) as string;
        }
        /// <summary>
        /// Every pipe request takes this path: the typed request is serialized to JSON with
        /// Newtonsoft and sent through GettokenPipeClient. The response's ResponseData is then
        /// logged and returned untyped, so each caller casts it.
        /// </summary>
        public object GettokenFromPipeLine<T>(GetTokenRequest<T> requestData) where T : RequestData
        {
            var taxCard = GettokenPipeClient.GetToken(JsonConvert.SerializeObject(requestData));
            logger.Info("接收到的PipeLine:"+taxCard.ResponseData);
            return taxCard.ResponseData;
        }


        public string GetCertInfoFromPipeLine()
        {
            // Sends a request with no fields set, and callers treat the string reply as the
            // certificate's taxpayer code.
            return GettokenFromPipeLine(new GetCertInfoRequest()) as string;
        }
    }

}
