/*
 * Wraps calls to the server's private client API: each public method builds a RestSharp request
 * from a path looked up in the AppConfigHelper NetAddr table, adds a sign header from
 * SignUtils.Sign() where it does so, sends it through NetHelper and turns the reply into a string,
 * bool, code or model. Most methods catch their own exceptions, log them and return null, false or
 * "N", while GatherFail, GetTaxAddress, SendToken and SendEinvoiceDatas let exceptions reach the
 * caller. State is shared through the AppConfigHelper singleton: SendToken stores the token it
 * sent in AuthToken, and RemoveToken does nothing until that value is set. Invoice uploads are
 * split into batches of BATCHNUM, and only the final batch is flagged isLast.
 */
using NLog;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using peldavik.windows.dzfp.Common.Text;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.Rest;
using peldavik.windows.dzfp.TaxDevice;
using GetTokenModel = peldavik.windows.dzfp.Contract.Models.GetTokenModel;
using PreviewFPMdoel = peldavik.windows.dzfp.Contract.Models.PreviewFPMdoel;
namespace peldavik.windows.dzfp.GatherEinvoice
{
    public class PrivateApi
    {
        /// <summary>
        /// Public status codes; the SendMechStatus overloads pass mechStatus on as given and do not
        /// check it against these values.
        /// </summary>
        public const int CONNECTED = 10;
        public const int UNCONNECTED = 20;
        /// <summary>
        /// Largest number of invoices per upload request in SendEinvoiceDatas; for example 120
        /// invoices go out as 50, 50 and 20.
        /// </summary>
        private const int BATCHNUM = 50;
        /// <summary>
        /// Repeat count passed to every NetHelper.RepeatExecute call in this class, where a result
        /// code of 0 is treated as success.
        /// </summary>
        private const int REPEATTIME = 2;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static string INNER_KEY = "com.peldavik.einvoice";
        private static string PIAOEDA = "piaoeda";
        private static string PELDAVIK_EINVOICE = "peldavik einvoice";

        // MD5 验签
        private static string GetMd5(string requestdatas)
        {
            // The using block disposes the MD5 instance once the hex string has been built.
            using (System.Security.Cryptography.MD5 md5Hash = System.Security.Cryptography.MD5.Create())
            {
                string hash = GetMd5Hash(md5Hash, requestdatas);
                return hash;
            }
        }

        /// <summary>
		/// MD5 加密
		/// </summary>
		/// <param name="md5Hash"></param>
		/// <param name="input"></param>
        /// <returns></returns>
        private static string GetMd5Hash(System.Security.Cryptography.MD5 md5Hash, string input)
        {
            // Hashes the UTF-8 bytes of the input, so the same text always gives the same 16-byte
            // digest.
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();
            // Loop through each byte of the hashed data  
            // and format each one as a hexadecimal string.  
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes each byte as two lowercase hex digits with a leading zero, so 0x0A
                // becomes "0a" and the full result is always 32 characters long.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.  
            return sBuilder.ToString();
        }
        /// <summary>
        /// 获取发票代码版本号推送服务是否正常
        /// </summary>
        /// <returns></returns>
        public static string GetPreviewStatus()
        {
            try
            {
                // Asks the server whether the invoice-code version push service is available; the
                // endpoint path comes from the getFpdmServiceExist entry in the configuration.
                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["getFpdmServiceExist"].Url, Method.GET);
                request.AddHeader("zuul-corpid", AppConfigHelper.GetInstance().Corpid);
                request.AddHeader("sign", SignUtils.Sign());
                // The caller gets resultString whether the result code is 0 or not, so the code
                // shows up only in the log; null is returned only when an exception was caught.
                var resultCode = NetHelper.RepeatExecute(request, out var resultString, REPEATTIME);
                if (resultCode != 0)
                {
                    logger.Info("获取发票代码版本号推送服务失败");
                    return resultString;
                }
                else
                    logger.Info("启动服务版本状态为：" + resultString);
                return resultString;
            }
            catch (Exception e)
            {
                logger.Error("GetPreviewService Exception:Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
            }
            return null;

        }

        /// <summary>
        /// 需要发送的参数
        /// </summary>
        /// <param name="resul"></param>
        /// <returns></returns>
        public static string SendPreviewInfo(PreviewFPMdoel.PreviewTransferResult resul)
        {

            try
            {
                // Posts the preview transfer result as a JSON body serialized with the default
                // Newtonsoft settings.
                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["sendFpdmInfo"].Url, Method.POST);
                string jsonBodyStr = JsonConvert.SerializeObject(resul);

                request.AddHeader("zuul-corpid", AppConfigHelper.GetInstance().Corpid);
                request.AddHeader("sign", SignUtils.Sign());
                request.AddParameter("application/json", jsonBodyStr, ParameterType.RequestBody);// 根据angular接收数据类型进行配置
                // This call uses a different result convention from RepeatExecute: code 1 returns
                // resultString, any other code returns an empty string, and an exception returns
                // null, so a caller can tell the three outcomes apart.
                var resultCode = NetHelper.RepeatPreviewExecute(request, out var resultString);
                if (resultCode != 0)
                {
                    logger.Info("获取发票代码版本号推送服务失败");
                }
                if (resultCode == 1)
                    return resultString;
                else
                    return "";

            }
            catch (Exception e)
            {
                logger.Error("GetPreviewService Exception:Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
            }
            return null;

        }

        /// <summary>
        /// 采集失败接口
        /// </summary>
        public static void GatherFail(string gatherSerial)
        {
            // Tells the server that the gather run with this serial failed. The reply is ignored
            // and there is no catch, so any exception from the request reaches the caller.
            var requet = new RestRequest(AppConfigHelper.GetInstance().NetAddr["gatherFailUrl"].Url, Method.GET);
            requet.AddParameter("gatherSerial", gatherSerial);
            requet.AddHeader("sign", SignUtils.Sign());
            NetHelper.RepeatExecute(requet, out var msg, REPEATTIME);
        }

        /// <summary>
        /// Returns the tax bureau address for the given taxpayer number. It is built with
        /// NetHelper.HttpWebRequestByGet instead of a RestRequest, so it gets no sign header.
        /// </summary>
        public static string GetTaxAddress(string nsrsbh)
        {
            try
            {
                string url = null;
                string port = null;
                // requestUrl joins the port value filled in by GetDomainPort, a slash, the
                // configured GetTaxAddress path and an nsrsbh query; for example, path tax/addr
                // and nsrsbh 123 give port + "/tax/addr?nsrsbh=123".
                NetHelper.GetDomainPort(AppConfigHelper.GetInstance().NetAddr["GetTaxAddress"].Url, out port, out url);
                var requestUrl = port + "/" + AppConfigHelper.GetInstance().NetAddr["GetTaxAddress"].Url + "?nsrsbh=" + nsrsbh;
                logger.Info("请求获取税局的url为" + requestUrl);
                var response = NetHelper.HttpWebRequestByGet<string>(requestUrl);
                logger.Info("获取到的税局地址为" + response.Datas);
                return response.Datas;
            }
            catch (Exception e)
            {
                logger.Info("获取税局地址失败" + e.Message);
                // Unlike most methods here, the failure is logged and then passed on to the
                // caller.
                throw e;
            }
        }

        #region 获取通道
        /// <summary>
        /// 获取当前纳税人的通道情况退服务
        /// </summary>
        public static string GetCommuType(string Nsrsbh)
        {
            try
            {
                // The taxpayer number is appended as the last path segment and the stored Token
                // goes in the query string; this request has no sign header.
                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["GetCommuType"].Url + "/" + Nsrsbh, Method.GET);
                request.AddQueryParameter("token", AppConfigHelper.GetInstance().Token);
                string str = NetHelper.Execute(request);
                logger.Info("GetCommuType：" + str);
                // The reply is mapped to a flag: null or empty gives "N", "mq" gives "N", and any
                // other non-empty text gives "Y". Exceptions also give "N", so "Y" needs a real
                // reply.
                if (string.IsNullOrEmpty(str))
                    return "N";
                return str == "mq" ? "N" : "Y";
            }
            catch (Exception e)
            {
                logger.Error("GetYmbb Exception:Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
                return "N";
            }

        }
        #endregion
        /// <summary>
        /// 获取抵扣版本号接口
        /// </summary>
        public static string GetYmbb(string nsrsbh = "")
        {
            try
            {
                // Requests the deduction platform version. nsrsbh defaults to an empty string,
                // which is still sent as a query parameter.
                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["ymbbGetUrl"].Url, Method.GET);
                request.AddHeader("sign", SignUtils.Sign());
                request.AddQueryParameter("nsrsbh", nsrsbh);

                // str is returned even when the result code is non-zero; only the log shows the
                // failure, and null comes back only after an exception.
                var resultCode = NetHelper.RepeatExecute(request, out var str, REPEATTIME);
                if (resultCode != 0)
                {
                    logger.Info("获取抵扣平台版本号失败");
                }
                else
                    logger.Info("抵扣平台版本号：" + str);
                return str;
            }
            catch (Exception e)
            {
                logger.Error("GetYmbb Exception:Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
            }
            return null;

        }
        public static GetTokenModel.SignKeyResult GetTaxSignKey(string url)
        {
            try
            {
                // The target URL is Base64-encoded so that it travels as a single query value.
                var urlBase64 = TextUtil.Base64Encode(url);
                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["GetSignKsy"].Url, Method.GET);
                request.AddQueryParameter("urlBase64", urlBase64);
                request.AddHeader("sign", SignUtils.Sign());
                // The raw reply from ExecuteReq is converted straight to SignKeyResult; any
                // failure, including a failed conversion, is caught below and gives null.
                return NetHelper.ExecuteReq(request).ToObject<GetTokenModel.SignKeyResult>();
            }
            catch (Exception e)
            {
                logger.Error("GetTaxSignKey Exception:Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
            }
            return null;
        }
        #region 采集更新
        /// <summary>
        /// Returns true only when the server offers a version strictly newer than the given one,
        /// and in that case copies the offered datas into the caller's updateResponse, which must
        /// therefore be non-null.
        /// </summary>
        public static bool RequestUpdate(string version, string updateUrl, UpdateResponseInfo updateResponse)
        {
            try
            {
                // The request has no resource path; the full target is supplied as updateUrl to
                // ExecuteReq. The body always carries uid "1".
                RestRequest updateRequet = new RestRequest(Method.POST);
                updateRequet.AddHeader("sign", SignUtils.Sign());
                updateRequet.AddHeader("Content-Type", "application/json");
                UpdateRequestInfo updateRequest = new UpdateRequestInfo();
                updateRequest.uid = "1";
                updateRequet.AddParameter("application/json", Newtonsoft.Json.JsonConvert.SerializeObject(updateRequest), ParameterType.RequestBody);
                var ujobj = NetHelper.ExecuteReq(updateRequet, updateUrl);
                if (ujobj != null)
                {
                    logger.Info(ujobj);
                    UpdateResponseInfo updateResponseInfo = JsonConvert.DeserializeObject<UpdateResponseInfo>(ujobj.ToString());
                    // System.Version compares numbers part by part, so server "1.2.10" beats
                    // current "1.2.9", which a plain string comparison would get wrong; a
                    // malformed version string throws and ends up as false.
                    var susVersion = new Version(updateResponseInfo.datas.softwareVersion);
                    var currentVersion = new Version(version);
                    if (susVersion > currentVersion)
                    {
                        updateResponse.datas = updateResponseInfo.datas;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                return false;
            }
            return false;
        }
        #endregion
        #region 新增实时通道标志
        /// <summary>
        /// Check if the real time channel is enabled
        /// </summary>
        public static bool IsRealTimeClient()
        {
            try
            {
                logger.Info("isRealTimec");
                // Returns true only when all of these hold: result code 0, a non-empty reply, and
                // a vatMethod equal to "client" with case ignored. Every other outcome, including
                // an exception, gives false.
                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["vatcheckurl"].Url, Method.GET);
                request.AddHeader("sign", SignUtils.Sign());
                request.AddParameter("nsrsbh", AppConfigHelper.GetInstance().Setting.Nsrsbh);
                var result = NetHelper.RepeatExecute(request, out var str, REPEATTIME);
                if (result != 0)
                {
                    logger.Warn("获取实时通道标志位失败");
                    return false;
                }

                if (string.IsNullOrEmpty(str))
                {
                    logger.Warn("获取vatcheck消息为空");
                    return false;
                }

                var model = JsonConvert.DeserializeObject<VatCheck>(str);
                logger.Info("vatmessage:" + JsonConvert.SerializeObject(model));
                return model.vatMethod != null && model.vatMethod.Equals("client", StringComparison.CurrentCultureIgnoreCase);
            }
            catch (Exception e)
            {
                logger.Error("IsRealTimeClient Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
                return false;
            }
        }

        #endregion
        #region 税盘tokne是否过期
        public static bool IsTokenExpired()
        {
            // Any code other than exactly "0000" counts as expired, including an empty URL, no
            // reply or a reply without a code field, since PrivateGetCode returns null in those
            // cases.
            var url = AppConfigHelper.GetInstance().NetAddr["checkTokenExpireUrl"].Url;
            var parm = new Dictionary<string, object>
            {
                {"nsrsbh",AppConfigHelper.GetInstance().Setting.Nsrsbh }
            };
            var code = PrivateGetCode(url, parm);
            if (string.IsNullOrEmpty(code) || code != "0000")
                return true;

            return false;
        }
        #endregion
        #region 获取publickey接口
        /// <summary>
        /// JSON body for the public key request; cert is filled with the taxpayer number from
        /// Setting, not with certificate data.
        /// </summary>
        private struct publicKeyRequestBody
        {
            [JsonProperty("cert")]
            public string cert { get; set; }
            [JsonProperty("ts")]
            public string ts { get; set; }
            [JsonProperty("script")]
            public string script { get; set; }
            [JsonProperty("serverRandom")]
            public string serverRandom { get; set; }
        }
        public static string publickey(string ts,string script, string serverRandom)
        {

            try
            {
                var jsonBodyStr = JsonConvert.SerializeObject(new publicKeyRequestBody()
                {
                    cert = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                    ts = ts,
                    script = script,
                    serverRandom = serverRandom
                });
                logger.Info("获取publickey"+ jsonBodyStr);
                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["publickeyUrl"].Url, Method.POST);
                request.AddHeader("sign", SignUtils.Sign());
                request.AddParameter("application/json", jsonBodyStr, ParameterType.RequestBody);// 根据angular接收数据类型进行配置
                // resultString is returned even when the result code is non-zero, so callers must
                // check its content; null is returned only after an exception.
                var resultCode = NetHelper.RepeatExecute(request, out var resultString, REPEATTIME);
                if (resultCode != 0)
                {
                    logger.Info("发送税盘连接状态失败：SendMechStatus ret != 0");
                }
                return resultString;
            }
            catch (Exception e)
            {
                logger.Error("GetYmbb Exception:Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
            }

            return null;
        }
        #endregion

        #region 移除token
        /// <summary>
        /// Does nothing unless SendToken has stored a token in AuthToken. The request uses a fixed
        /// relative path instead of a NetAddr entry, and a failure is only logged.
        /// </summary>
        public static void RemoveToken()
        {
            try
            {
                if (string.IsNullOrEmpty(AppConfigHelper.GetInstance().AuthToken))
                    return;
                var request = new RestRequest(@"clientstate/privateApi/clientstatus/removeMechToken", Method.GET);
                var Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh;
                var token = AppConfigHelper.GetInstance().AuthToken;
                request.AddParameter("nsrsbh", Nsrsbh);
                request.AddParameter("token", token);
                request.AddHeader("sign", SignUtils.Sign());
                var resultCode = NetHelper.RepeatExecute(request, out var resultString, REPEATTIME);
                if (resultCode != 0)
                {
                    logger.Info("移除Token失败：SendToken ret != 0");
                }
            }
            catch (Exception e)
            {
                logger.Error("Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
            }
        }
        #endregion

        /// <summary>
        /// Body of each invoice upload request; isLast tells the server that this is the final
        /// batch for the gatherSerial.
        /// </summary>
        private struct Data
        {
            [JsonProperty("corpId")]
            public string corpId { get; set; }
            [JsonProperty("datas")]
            public List<GatherEinvoiceData> datas { get; set; }
            [JsonProperty("gatherDate")]
            public string gatherDate { get; set; }
            [JsonProperty("gatherSerial")]
            public string gatherSerial { get; set; }
            [JsonProperty("isLast")]
            public bool isLast { get; set; }
            [JsonProperty("nsrsbh")]
            public string nsrsbh { get; set; }
            [JsonProperty("orgCode")]
            public string orgCode { get; set; }
            [JsonProperty("taxMechCode")]
            public string taxMechCode { get; set; }
        }

        #region 保存发票接口
        /// <summary>
        /// Uploads the gathered invoices in batches and returns false at the first batch whose
        /// result code is non-zero; batches sent before that are not undone. A null list throws at
        /// Count, because this method has no catch.
        /// </summary>
        public static bool SendEinvoiceDatas(List<GatherEinvoiceData> einvoiceDatas, string gatherSerial)
        {
            logger.Info("采集到的条数" + einvoiceDatas.Count);
            // An empty gather still sends one request, with an empty datas list and isLast true,
            // so the server learns that the run for this serial has ended.
            if (einvoiceDatas.Count == 0)
            {
                #region MyRegion
                Data data = new Data();
                var _einvoiceDatas = new List<GatherEinvoiceData>();
                data.isLast = true;
                data.datas = _einvoiceDatas;
                data.gatherSerial = gatherSerial;
                data.gatherDate = DateTime.Now.ToString("yyyy-MM-dd");
                AbstractTaxDevice taxDevice = AbstractTaxDevice.GetTaxDevice();
                data.taxMechCode = taxDevice.TaxDeviceID;
                data.nsrsbh = taxDevice.Nsrsbh;
                data.orgCode = AppConfigHelper.GetInstance().Setting.BillstationCode;
                data.corpId = AppConfigHelper.GetInstance().Corpid;

                var jsonBodyStr = JsonConvert.SerializeObject(data);
                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["saveEinvoicesUrl"].Url, Method.POST);
                request.AddHeader("sign", SignUtils.Sign());
                request.AddParameter("application/json", jsonBodyStr, ParameterType.RequestBody);// 根据angular接收数据类型进行配置
                var resultCode = NetHelper.RepeatExecute(request, out var resultString, REPEATTIME);
                if (resultCode != 0)
                {
                    return false;
                }
                #endregion
                return true;
            }
            else
            {
                // Trace with 120 invoices: i=0 sends 50 with isLast false, i=50 sends 50 with
                // isLast false because 100 < 120, and i=100 sends 20 with isLast true because 150
                // >= 120. With exactly 100 invoices, the batch at i=50 is already flagged last.
                for (int i = 0; i < einvoiceDatas.Count; i += BATCHNUM)
                {
                    Data data = new Data();

                    data.isLast = false;
                    if ((i + BATCHNUM) >= einvoiceDatas.Count)
                    {
                        data.isLast = true;
                    }
                    data.gatherSerial = gatherSerial;
                    // Takes the smaller of BATCHNUM and the number left, so the final GetRange
                    // never runs past the end of the list.
                    int num = einvoiceDatas.Count - i >= BATCHNUM ? BATCHNUM : einvoiceDatas.Count - i;
                    data.datas = einvoiceDatas.GetRange(i, num);
                    // The date is read from the local clock for each batch, so a run that crosses
                    // midnight can send batches with different gatherDate values.
                    data.gatherDate = DateTime.Now.ToString("yyyy-MM-dd");
                    // taxMechCode and nsrsbh come from the current tax device, not from the
                    // settings, while orgCode and corpId come from the configuration.
                    var taxDevice = AbstractTaxDevice.GetTaxDevice();
                    // 开票点字段由客户端获取
                    data.orgCode = AppConfigHelper.GetInstance().Setting.BillstationCode;

                    data.taxMechCode = taxDevice.TaxDeviceID;
                    data.nsrsbh = taxDevice.Nsrsbh;
                    data.corpId = AppConfigHelper.GetInstance().Corpid;
                    var jsonBodyStr = JsonConvert.SerializeObject(data);


                    RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["saveEinvoicesUrl"].Url, Method.POST);
                    request.AddHeader("sign", SignUtils.Sign());
                    request.AddParameter("application/json", jsonBodyStr, ParameterType.RequestBody);// 根据angular接收数据类型进行配置
                    var resultCode = NetHelper.RepeatExecute(request, out var resultString, REPEATTIME);
                    if (resultCode != 0)
                    {
                        return false;
                    }
                    logger.Info("已向采集请求-" + gatherSerial + "发送数据条数" + data.datas.Count);
                }
            }
            return true;
        }
        #endregion
        #region 发送设备机构状态职务

        /// <summary>
        /// JSON body carrying one device's connection status.
        /// </summary>
        struct TaxMechStatus
        {
            [JsonProperty("mechStatus")]
            public int mechStatus { get; set; }
            [JsonProperty("nsrsbh")]
            public string nsrsbh { get; set; }
            [JsonProperty("taxMechCode")]
            public string taxMechCode { get; set; }
        }

        /// <summary>
        /// Posts the status of a single device; a failed call or an exception is only logged, so
        /// the caller cannot tell whether it arrived.
        /// </summary>
        public static void SendMechStatus(int mechStatus, string taxMechCode)
        {
            try
            {
                var bodyStr = JsonConvert.SerializeObject(new TaxMechStatus()
                {
                    nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                    taxMechCode = taxMechCode,
                    mechStatus = mechStatus
                });

                logger.Info("GatherEinvoiceSend SendMechStatus" + bodyStr);

                RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["taxMechStatusUrl"].Url, Method.POST);
                request.AddHeader("sign", SignUtils.Sign());
                request.AddParameter("application/json", bodyStr, ParameterType.RequestBody);// 根据angular接收数据类型进行配置
                var resultCode = NetHelper.RepeatExecute(request, out var resultString, REPEATTIME);
                if (resultCode != 0)
                {
                    logger.Info("发送税盘连接状态失败：SendMechStatus ret != 0");
                    return;
                }
            }
            catch (Exception e)
            {
                logger.Error("SendMechStatus ExceptionMessage: " + e.Message
                   + Environment.NewLine + "StackTrace: " + e.StackTrace
                   + Environment.NewLine + "InnerException: " + e.InnerException);
            }
        }

        /// <summary>
        /// Picks the devices to report. When isZDYT is true, it uses the billing station whose code
        /// matches Setting.BillstationCode, or else the first station, and sends the status for
        /// each of its tax devices. When isZDYT is false, it sends the status for each code in
        /// Setting.EquipmentCodeList.
        /// </summary>
        public static void SendMechStatus(int mechStatus, bool isZDYT)
        {
            if (isZDYT)
            {
                List<Billingstation> billingstations = AppConfigHelper.GetInstance().Billingstations;
                if (billingstations == null) { return; }
                InvoiceSetting invoiceSetting = AppConfigHelper.GetInstance().Setting;
                // When Setting is null, this freshly created instance is kept and neither lookup
                // runs.
                Billingstation billingstation = new Billingstation();
                if (invoiceSetting != null)
                {
                    billingstation = billingstations.FirstOrDefault(p => p.Stationcode == invoiceSetting.BillstationCode);
                }
                if (billingstation == null)
                {
                    billingstation = billingstations.FirstOrDefault();
                }
                if (billingstation != null)
                {
                    foreach (var taxMech in billingstation.Taxmeches)
                    {
                        // Each device is posted on its own, and the single-device overload catches
                        // its own errors, so one failed device does not stop the others.
                        SendMechStatus(mechStatus, taxMech.Mechcode);
                    }
                }
            }
            else
            {
                foreach (var devices in AppConfigHelper.GetInstance().Setting.EquipmentCodeList)
                {
                    SendMechStatus(mechStatus, devices);
                }
            }
        }

        #endregion
        #region 发送Token
        /// <summary>
        /// Registers the token with the server and returns the RepeatExecute result code, where 0
        /// means success. Exceptions are not caught here.
        /// </summary>
        public static int SendToken(string token)
        {
            var request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["taxMechTokenUrl"].Url, Method.GET);

            var Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh;

            request.AddParameter("nsrsbh", Nsrsbh);
            request.AddParameter("token", token);
            request.AddHeader("sign", SignUtils.Sign());
            var resultCode = NetHelper.RepeatExecute(request, out var resultString, REPEATTIME);
            if (resultCode != 0)
            {
                logger.Info("发送Token失败：SendToken ret != 0");
            }
            else
                AppConfigHelper.GetInstance().AuthToken = token; //停止token监控时据此移除
            return resultCode;
        }
        #endregion

        /// <summary>
        /// Returns the reply's "code" field as a string, or null when the URL is empty, the reply
        /// is null, the field is missing or any exception occurs. The empty-URL exception is thrown
        /// only so that it is caught and logged below.
        /// </summary>
        private static string PrivateGetCode(string url, Dictionary<string, object> paras)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                    throw new Exception("请求地址为空");

                RestRequest request = new RestRequest(url, Method.GET);
                request.AddHeader("sign", SignUtils.Sign());
                foreach (var parm in paras)
                {
                    request.AddParameter(parm.Key, parm.Value);
                }
                // This request is sent to the base URL without a service name through ExecuteReq,
                // not through RepeatExecute like most calls here.
                var baseUrlNoServiceName = AppConfigHelper.GetInstance().GetBaseUrl();
                var jobj = NetHelper.ExecuteReq(request, baseUrlNoServiceName);
                if (jobj == null)
                    return null;
                jobj.TryGetValue("code", out var code);
                if (code == null)
                    return null;
                return code.ToString();
            }
            catch (Exception e)
            {
                logger.Error("PrivateGet Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
                return null;
            }

        }

        /// <summary>
        /// Sends a signed GET with the given parameters and deserializes the reply as T. It returns
        /// default(T) on a non-zero result code, an empty reply, an empty URL or any exception, so
        /// a reference-type T comes back as null in those cases.
        /// </summary>
        private static T PrivateGetDatas<T>(string url, Dictionary<string, object> paras)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                    throw new Exception("请求地址为空");
                RestRequest request = new RestRequest(url, Method.GET);
                request.AddHeader("sign", SignUtils.Sign());
                foreach (var parm in paras)
                {
                    request.AddParameter(parm.Key, parm.Value);
                }
                var resultCode = NetHelper.RepeatExecute(request, out var resultString, REPEATTIME);
                if (resultCode != 0 || string.IsNullOrEmpty(resultString))
                    return default(T);
                return JsonConvert.DeserializeObject<T>(resultString);
            }
            catch (Exception e)
            {
                logger.Error("PrivateGet Message: " + e.Message
                    + Environment.NewLine + "StackTrace: " + e.StackTrace
                    + Environment.NewLine + "InnerException: " + e.InnerException);
                return default(T);
            }
        }
    }
}
