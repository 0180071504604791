/*
 * Checks whether the tax device accepts the cached authorisation data in the app settings, and
 * otherwise fetches new data from the auth check endpoint and caches it once the device accepts
 * it. It also obtains a zcm for the current device's nsrsbh and skpbh. GetZCM reuses a cached
 * ZcmList entry or applies through CheckZcm. On status 400, CheckZcm falls back to the lost
 * endpoint. On status 99 or 503, GetZCM turns to DelayZcm. It renews through DelayZcm when jzsj is
 * within two days, and stores the result in AppConfigHelper's ZCM. CheckZcm reports each new zcm
 * to a second server via SendZcm.
 */
namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    using NLog;
    using Newtonsoft.Json;
    using RestSharp;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using peldavik.windows.dzfp.Asset.Controls;
    using peldavik.windows.dzfp.Business.TaxCardService;
    using peldavik.windows.dzfp.Common.Helpers;
    using peldavik.windows.dzfp.Contract.Models;
    using peldavik.windows.dzfp.Net.Rest;
    using peldavik.windows.dzfp.TaxDevice;

    public static class CheckNsrsbh
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Tries the cached Setting.Data first and calls the server only when the device rejects
        /// it, so a valid cache needs no network request. Returns an empty string on success, a
        /// fixed message on request or authorisation failure, and the exception message if anything
        /// throws.
        /// </summary>
        public static string BWCheckNsrsbh(string passwd)
        {
            try
            {
                if (ServiceDataContext.TaxDevice.Init(AppConfigHelper.GetInstance().Setting.Data, passwd))
                {
                    return "";
                }
                //先用税号加密
                var Requestbody = new CheckRequestBody
                {
                    encrypt = ServiceDataContext.TaxDevice.GetSeed(passwd)
                };
                var request = new RestRequest("client-managment/privateapi/auth/check", Method.POST);
                var parm = JsonConvert.SerializeObject(Requestbody);
                request.AddParameter("application/json", parm, ParameterType.RequestBody);
                // Sign() takes no arguments, so the header value is not computed from this
                // request's body.
                var sign = SignUtils.Sign();
                request.AddHeader("sign", sign);
                string ResultString;
                // RepeatExecute is called with 3; any non-zero result ends the check with "请求失败"
                // before the response text is looked at.
                var num = NetHelper.RepeatExecute(request, out ResultString, 3);
                if (num != 0)
                {
                    logger.Error("auth pubkey请求失败：auth pubkey  RepeatExecute ret != 0");
                    return "请求失败";
                }
                if (ResultString != null && ResultString != "")
                {
                    logger.Info(ResultString);
                    // The response replaces Setting.Data only after the device accepts it, so a
                    // rejected response never overwrites the cached data.
                    if (ServiceDataContext.TaxDevice.Init(ResultString, passwd))
                    {
                        AppConfigHelper.GetInstance().Setting.Data = ResultString;
                        return "";
                    }
                }
                // Reached both for an empty response and for one the device rejects.
                logger.Error("当前税号校验失败，该税号未授权");
                return "当前税号校验失败，该税号未授权";




            }
            catch (Exception e)
            {
                // The exception message is returned as the result, so a non-empty result covers
                // both failed checks and thrown errors.
                logger.Info("BWCheckNsrsbh Ex:" + e.Message + "," + e.InnerException);
                return e.Message;
            }

        }

        /// <summary>
        /// Same flow as BWCheckNsrsbh, except that an empty string is passed to Init and GetSeed
        /// wherever BWCheckNsrsbh passes the password.
        /// </summary>
        public static string HXCheckNsrsbh()
        {
            try
            {
                if (ServiceDataContext.TaxDevice.Init(AppConfigHelper.GetInstance().Setting.Data, ""))
                {
                    return "";
                }
                //先用税号加密
                var Requestbody = new CheckRequestBody
                {
                    encrypt = ServiceDataContext.TaxDevice.GetSeed("")
                };
                var request = new RestRequest("client-managment/privateapi/auth/check", Method.POST);
                var parm = JsonConvert.SerializeObject(Requestbody);
                request.AddParameter("application/json", parm, ParameterType.RequestBody);
                var sign = SignUtils.Sign();
                request.AddHeader("sign", sign);

                string ResultString;
                var num = NetHelper.RepeatExecute(request, out ResultString, 3);

                if (num != 0)
                {
                    logger.Error("auth pubkey请求失败：auth pubkey  RepeatExecute ret != 0");
                    return "请求失败";
                }
                if (ResultString != null && ResultString != "")
                {
                    logger.Info(ResultString);
                    if (ServiceDataContext.TaxDevice.Init(ResultString, ""))
                    {
                        AppConfigHelper.GetInstance().Setting.Data = ResultString;
                        return "";
                    }
                }

                logger.Error("当前税号校验失败，该税号未授权");
                return "当前税号校验失败，该税号未授权";
            }
            catch (Exception e)
            {
                logger.Info("HXCheckNsrsbh EX:" + e.Message + "," + e.InnerException);
                return e.Message;
            }
        }

        /// <summary>
        /// Keys the zcm cache by the nsrsbh and skpbh of the device from GetTaxDevice. Results go
        /// to invoicesetting.ZcmList and AppConfigHelper.GetInstance().ZCM. When no zcm can be
        /// obtained and the status is neither 99 nor 503, it shows a dialog and throws.
        /// </summary>
        public static void GetZCM(string nsrmc, string softoder, InvoiceSetting invoicesetting)
        {
            var data = AppConfigHelper.GetInstance().Setting;
            var device = AbstractTaxDevice.GetTaxDevice();
            var nsrsbh = device.Nsrsbh;
            var skpbh = device.TaxDeviceID;
            zcmobj NewzcmData = null;
            // A null ZcmList yields null through the ?. chain and so leads to a new application.
            // If several entries share the pair, the first one wins.
            CacheZcm cacheZcm = data.ZcmList?.Where(u => u.nsrsbh == nsrsbh && u.skpbh == skpbh)?.FirstOrDefault();
            var zcm = "";
            var jzsj = "";
            var status = "";
            // An entry with an empty jzsj counts as missing, since the expiry check below needs a
            // date to parse.
            if (cacheZcm == null || string.IsNullOrEmpty(cacheZcm.jzsj))
            {
                //申请注册码
                NewzcmData = CheckZcm(nsrsbh, skpbh, nsrmc, ref status);
                logger.Info("获取到NewzcmData为" + JsonConvert.SerializeObject(NewzcmData));
                if (NewzcmData == null || string.IsNullOrEmpty(NewzcmData.zcm))
                {
                    // status holds the statusCode of CheckZcm's first response. On 99 or 503 a
                    // delay is requested instead of failing. This path returns early, so it skips
                    // the expiry check and leaves data.ZcmList unchanged; invoicesetting gets a
                    // one-entry list instead.
                    if (status == "99" || status == "503")
                    {
                        logger.Info(status + "情况延期注册码");
                        NewzcmData = DelayZcm(nsrsbh, skpbh);
                        zcm = NewzcmData.zcm;
                        invoicesetting.ZcmList = new List<CacheZcm>()
                        {
                            new CacheZcm(){ nsrsbh=nsrsbh,skpbh=skpbh,zcm=NewzcmData.zcm,jzsj=NewzcmData.jzsj},
                        };
                        AppConfigHelper.GetInstance().ZCM = zcm;
                        return;

                    }
                    DialogHelper.ShowOK("税盘注册码授权失败，请重试。", "提示");
                    throw new Exception("税盘注册码授权失败");
                }
                //更新List
                if (data.ZcmList == null)
                {
                    data.ZcmList = new List<CacheZcm>();
                }
                // The new entry is appended without removing any older entry for the same pair,
                // such as one with an empty jzsj. In this branch invoicesetting receives the
                // settings list object itself, while the other branches give it a fresh one-entry
                // list.
                data.ZcmList.Add(new CacheZcm() {  nsrsbh = nsrsbh,  skpbh = skpbh,  zcm = NewzcmData.zcm,  jzsj = NewzcmData.jzsj });
                zcm = NewzcmData.zcm;
                jzsj = NewzcmData.jzsj;
                invoicesetting.ZcmList = data.ZcmList;
            }
            else
            {
                zcm = cacheZcm.zcm;
                jzsj = cacheZcm.jzsj;
                invoicesetting.ZcmList = new List<CacheZcm>()
                        {
                            new CacheZcm(){ nsrsbh=nsrsbh,skpbh=skpbh,zcm=cacheZcm.zcm,jzsj=cacheZcm.jzsj},
                        };

            }

            logger.Info("截至时间为" + jzsj);
            // jzsj must be in yyyyMMdd form; any other form makes ParseExact throw, and this
            // method does not catch it. Example: a jzsj of tomorrow parses to midnight tomorrow,
            // which is earlier than now plus two days, so a delay is requested. A jzsj three days
            // ahead is later, so the current zcm is kept.
            if (DateTime.ParseExact(jzsj, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture) < DateTime.Now.AddDays(2))
            {
                logger.Info("延期注册码");
                NewzcmData = DelayZcm(nsrsbh, skpbh);
                zcm = NewzcmData.zcm;
                // Only invoicesetting receives the renewed entry; data.ZcmList still holds the
                // earlier jzsj.
                invoicesetting.ZcmList = new List<CacheZcm>()
                        {
                            new CacheZcm(){ nsrsbh=nsrsbh,skpbh=skpbh,zcm=NewzcmData.zcm,jzsj=NewzcmData.jzsj},
                        };
            }

            AppConfigHelper.GetInstance().ZCM = zcm;


        }

        /// <summary>
        /// Posts an apply request and returns the parsed zcmobj, or null on any failure, including
        /// exceptions. status receives the first response's statusCode even when a later step
        /// fails, and GetZCM uses that value to choose a delay.
        /// </summary>
        public static zcmobj CheckZcm(string nsrsbh, string skpbh, string nsrsmc, ref string status)
        {
            //获取注册码
            try
            {
                logger.Info("start get zcm");
                logger.Info(nsrsbh);
                var baseurl = "http://zcm-service.example";
                var request = new RestRequest("zcmInterface/zcmApply", Method.POST);



                request.AddParameter("name", "YOUR_SERVICE_NAME");
                request.AddParameter("secret", "YOUR_SERVICE_SECRET");
                request.AddParameter("search", "YOUR_SERVICE_SEARCH_KEY");
                request.AddParameter("nsrmc", nsrsmc);
                request.AddParameter("nsrsbh", nsrsbh);
                request.AddParameter("skph", skpbh);
                request.AddParameter("je", "1");
                request.AddParameter("rjlx", "6");
                request.AddParameter("rjgn", "001");
                request.AddParameter("fplx", "000");
                request.AddParameter("yxts", "300");
                request.AddParameter("bz", "1");

                var ResultString = NetHelper.ExecuteReqResString(request, baseurl);
                if (ResultString == null)
                {
                    logger.Error("auth pubkey请求失败：服务器错误");
                    return null;
                }
                var zcmResponse = JsonConvert.DeserializeObject<zcmResponse>(ResultString);
                if (zcmResponse == null)
                {
                    logger.Error("auth pubkey请求失败：服务器格式错误：" + ResultString);
                    return null;
                }
                var statusCode = zcmResponse.statusCode;
                status = zcmResponse.statusCode;
                // On 400 the lost endpoint's statusCode replaces statusCode. status keeps 400,
                // however, and ResultString stays the first reply, so later log lines show that
                // first text.
                if (statusCode == "400")//400 请求方法有误，没有调用丢失接口
                {
                    logger.Error("注册码丢失调用丢失接口，返回值：" + statusCode + ",response:" + ResultString);
                    zcmResponse = RequestLostInterFace(nsrsbh, skpbh, nsrsmc);
                    statusCode = zcmResponse.statusCode;
                }
                // 503 is let through like 200, so its data is still parsed. If that yields no zcm
                // or throws, the caller still sees status 503 and asks for a delay.
                if (statusCode != "200" && statusCode != "503")// 503 机器码错误
                {
                    logger.Error("申请授权接口失败，返回值：" + statusCode + ",response:" + ResultString);
                    return null;
                }


                // The zcm field of data is itself a JSON string, so it is deserialised a second
                // time into zcmobj.
                var zcmData = JsonConvert.DeserializeObject<zcmobj>(zcmResponse.data.zcm);
                var zcm = zcmData.zcm;
                if (string.IsNullOrEmpty(zcm))
                {
                    logger.Info("获取到的注册码为空，返回信息为：" + ResultString);
                    return null;
                }
                logger.Info("geted zcm:" + zcm);
                if (!string.IsNullOrEmpty(zcm))
                {
                    // SendZcm logs and swallows its own errors, so a failed report does not stop
                    // the zcm from being returned.
                    SendZcm(nsrsbh, zcm, nsrsmc, skpbh, zcmData.jzsj);
                }
                return zcmData;
            }
            catch (Exception e)
            {
                logger.Info("CheckZcm Ex:" + e.Message + "," + e.StackTrace + Environment.NewLine + e.InnerException);
                return null;
            }
        }

        /// <summary>
        /// Posts a delay request for the pair and returns the parsed zcmobj, or null when
        /// statusCode is not 200. It has no try/catch, so network and parse exceptions reach the
        /// caller.
        /// </summary>
        public static zcmobj DelayZcm(string nsrsbh, string skph)
        {
            logger.Info("Delay zcm");
            var baseurl = "http://zcm-service.example";
            var request = new RestRequest("zcmInterface/zcmDelay", Method.POST);
            request.AddParameter("name", "YOUR_SERVICE_NAME");
            request.AddParameter("secret", "YOUR_SERVICE_SECRET");
            request.AddParameter("search", "YOUR_SERVICE_SEARCH_KEY");
            request.AddParameter("rjlx", "6");
            request.AddParameter("mac", "");
            request.AddParameter("skpsl", "");
            request.AddParameter("nsrsbh", nsrsbh);
            request.AddParameter("skph", skph);
            request.AddParameter("je", "1");
            request.AddParameter("bz", "1");
            request.AddParameter("yxts", "300");
            var ResultString = NetHelper.ExecuteReqResString(request, baseurl);
            var zcmResponse = JsonConvert.DeserializeObject<zcmResponse>(ResultString);
            var statusCode = zcmResponse.statusCode;
            if (statusCode != "200")
            {
                logger.Error("申请授权接口失败，返回值：" + statusCode + ",response:" + ResultString);
                return null;
            }

            var zcmData = JsonConvert.DeserializeObject<zcmobj>(zcmResponse.data.zcm);
            return zcmData;
        }

        /// <summary>
        /// Returns the parsed response whatever its statusCode; a non-200 code is only logged here,
        /// and CheckZcm then applies its own status check.
        /// </summary>
        public static zcmResponse RequestLostInterFace(string nsrsbh, string skpbh, string nsrsmc)
        {
            var baseurl = "http://zcm-service.example";
            var request = new RestRequest("zcmInterface/zcmLose", Method.POST);
            request.AddParameter("name", "YOUR_SERVICE_NAME");
            request.AddParameter("secret", "YOUR_SERVICE_SECRET");
            request.AddParameter("search", "YOUR_SERVICE_SEARCH_KEY");

            request.AddParameter("rjlx", "6");
            request.AddParameter("mac", "");
            request.AddParameter("skpsl", "");
            request.AddParameter("nsrsbh", nsrsbh);
            request.AddParameter("skph", skpbh);
            request.AddParameter("je", "1");
            request.AddParameter("bz", "1");
            var ResultString = NetHelper.ExecuteReqResString(request, baseurl);
            var zcmResponse = JsonConvert.DeserializeObject<zcmResponse>(ResultString);
            var statusCode = zcmResponse.statusCode;
            if (statusCode != "200")
            {
                logger.Error("申请丢失授权接口失败，返回值：" + statusCode + ",response:" + ResultString);
                return zcmResponse;
            }
            return zcmResponse;
        }

        /// <summary>
        /// Posts the zcm details as JSON to a separate host with its own RestClient instead of
        /// NetHelper. Exceptions are logged and not rethrown, so the caller goes on regardless of
        /// the outcome.
        /// </summary>
        private static void SendZcm(string nsrsbh, string zcm, string nsrmc, string skpbh, string jzsj)
        {
            try
            {
                var apiPath = @"client-managment/privateapi/partner-auth/add";
                var url = "http://download.example";

                var Requestbody = new SendZcmToServerRequest()
                {
                    nsrsbh = nsrsbh,
                    zcm = zcm,
                    nsrmc = nsrmc,
                    skph = skpbh,
                    jzsj = jzsj
                };
                var request = new RestRequest(apiPath, Method.POST);
                var sign = SignUtils.Sign();
                request.AddHeader("sign", sign);
                var body = JsonConvert.SerializeObject(Requestbody);
                logger.Info("sendzcm:" + body);
                request.AddParameter("application/json", body, ParameterType.RequestBody);
                var respClient = new RestClient(url);
                var resptxt = respClient.Execute(request);
                return;
            }
            catch (Exception e)
            {
                logger.Error("SendZcms出错:" + e.Message + " StackTrace:" + e.StackTrace + " InnerException:" + e.InnerException);
                return;
            }
        }


        /// <summary>
        /// Json.NET serialises this as an object with the single field encrypt, which carries the
        /// seed from GetSeed.
        /// </summary>
        private struct CheckRequestBody
        {
            public string encrypt;
        }


    }
}
