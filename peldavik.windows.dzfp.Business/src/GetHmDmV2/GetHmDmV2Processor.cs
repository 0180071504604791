/*
 * Reads the tax device's invoice stock and reports to the server the number ranges held for one
 * invoice type, as a list of code plus start/end number entries. GetHmDmV2Fun runs under a
 * process-wide lock and checks that a device is present. It converts each stock entry with
 * SerializableFPHmDmInfo, keeps those whose type name matches the requested code through
 * GetNameOfFplx, and sends the list via ProcessWhenSuccess. Every failure sends an empty list via
 * ProcessWhenFailed. Both paths end in DoSendReturnMessage, whose BuildInvoiceReturnResult takes
 * the message's InvoiceType from the first entry of the content.
 */
using NLog;
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.MQ;
using peldavik.windows.dzfp.Net.MQ.Connector;
using Newtonsoft.Json;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business.GetHmDmV2
{
    public class GetHmDmV2Processor : IGetFpHmDmV2Processor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 同步锁
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// 设备号
        /// </summary>
        private string _EquipmentCode = "";

        /// <summary>
        /// An empty string falls back to the configured EquipmentCode. A null argument stays null,
        /// since only "" is compared.
        /// </summary>
        public GetHmDmV2Processor(string EquipmentCode = "")
        {
            _EquipmentCode = EquipmentCode;
            if (_EquipmentCode == "")
            {
                _EquipmentCode = peldavik.windows.dzfp.Common.Helpers.AppConfigHelper.GetInstance().Setting.EquipmentCode;
            }
        }

        /// <summary>
        /// Maps a type code to the name text the stock entries carry, so that the filter in
        /// GetHmDmV2Fun can compare them. Several codes share one name: 1 and 8, 3 and 10, 4 and
        /// 11, 9 and 12. Any code not listed gives "未知". For example, a request for "10" keeps the
        /// entries named like code 3.
        /// </summary>
        private static string GetNameOfFplx(string fplx)
        {
            switch (fplx)
            {
                case "1":
                    return "增值税电子普通发票";
                case "2":
                    return "增值税电子专用发票";
                case "3":
                    return "增值税普通发票";
                case "4":
                    return "增值税专用发票";
                case "5":
                    return "机动车销售统一发票";
                case "8":
                    return "增值税电子普通发票";
                case "9":
                    return "增值税普通发票(卷式)";
                case "10":
                    return "增值税普通发票";
                case "11":
                    return "增值税专用发票";
                case "12":
                    return "增值税普通发票(卷式)";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// 获数据
        /// </summary>
        /// <param name="apply"></param>
        public void GetHmDmV2Fun(GetFpHmDmV2Param apply)
        {
            // The lock object is static, so previews from every instance run one at a time.
            lock (_lock)
            {
                try
                {
                    logger.Info("多号段代码号码预览，发票类型：" + Contract.Enums.Fplx.GetNameOfFplx(apply.fplx));
                    var Setting = AppConfigHelper.GetInstance().Setting;
                    AppConfigHelper.GetInstance().SoftFolderType(Setting.SoftFolder);

                    // A missing device only sends the failure and stops here.
                    if (TaxDevice.AbstractTaxDevice.GetTaxDevice() == null)
                    {
                        GetFpHmDmV2Result GetFpHmDmV2Result = new GetFpHmDmV2Result
                        {
                            Code = "9999",
                            Msg = "税控盘连接失败",
                            InvoiceType = apply.fplx,
                            FpHmDmV2Params = new List<GetFpHmDmV2Param>()
                        };

                        ProcessWhenFailed(GetFpHmDmV2Result);
                        return;
                    }

                    // The stock comes from ServiceDataContext.TaxDevice, not from the
                    // AbstractTaxDevice instance checked above. A null list is reported as a
                    // failure. An empty list succeeds with no entries.
                    var invVolumeAppsBW = ServiceDataContext.TaxDevice.GetFpStock();
                    if (invVolumeAppsBW != null)
                    {
                        // An entry is kept only when its FPLX text equals the name for the
                        // requested code. ForEach then overwrites fplx with the code itself, so
                        // the server receives codes and BuildInvoiceReturnResult can read the code
                        // back from the first entry.
                        var SerializableList = SerializableFPHmDmInfo(invVolumeAppsBW, apply).FindAll(p => p.fplx == GetNameOfFplx(apply.fplx));
                        SerializableList.ForEach(p => { p.fplx = apply.fplx; });
                        var FpHmDmV2Result = new GetFpHmDmV2Result();
                        FpHmDmV2Result.FpHmDmV2Params = SerializableList;
                        // Code 0000 is sent even when the filter keeps nothing. In that case the
                        // content is "[]" and the message's InvoiceType ends up "".
                        FpHmDmV2Result.Code = "0000";
                        FpHmDmV2Result.Msg = "成功";
                        FpHmDmV2Result.InvoiceType = apply.fplx;
                        ProcessWhenSuccess(FpHmDmV2Result);
                    }
                    else
                    {
                        GetFpHmDmV2Result GetFpHmDmV2Result = new GetFpHmDmV2Result
                        {
                            Code = "9999",
                            Msg = "没有获取到号段信息",
                            InvoiceType = apply.fplx,
                            FpHmDmV2Params = new List<GetFpHmDmV2Param>()
                        };

                        ProcessWhenFailed(GetFpHmDmV2Result);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from GetTaxDevice or GetFpStock, ends in a 9999
                    // reply whose Msg is the exception text and whose list is empty.
                    logger.Info("GetHmDmV2Fun Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                    GetFpHmDmV2Result GetFpHmDmV2Result = new GetFpHmDmV2Result
                    {
                        Code = "9999",
                        Msg = ex.Message,
                        InvoiceType = apply.fplx,
                        FpHmDmV2Params = new List<GetFpHmDmV2Param>()
                    };

                    ProcessWhenFailed(GetFpHmDmV2Result);
                }
            }
        }

        /// <summary>
        /// 获数据
        /// </summary>
        /// <param name="invVolumeAppsBW"></param>
        /// <param name="apply"></param>
        /// <returns></returns>
        private List<GetFpHmDmV2Param> SerializableFPHmDmInfo(List<InvVolumeApp> invVolumeAppsBW, GetFpHmDmV2Param apply)
        {
            // Builds one entry per stock record, in list order, without filtering. nsrsbh and
            // orgId come from the request; the rest comes from the record.
            List<GetFpHmDmV2Param> pttHmDmList = new List<GetFpHmDmV2Param>();
            GetFpHmDmV2Param getFpHmDmV2Param;
            foreach (InvVolumeApp volumeApp in invVolumeAppsBW)
            {
                getFpHmDmV2Param = new GetFpHmDmV2Param();
                getFpHmDmV2Param.fphm = volumeApp.FPHMStart;
                // fphm keeps the start number as it is. fphmEnd goes through "{0:D8}": an integral
                // FPHMEnd such as 123 becomes "00000123", while a string value would be written
                // unchanged.
                getFpHmDmV2Param.fphmEnd = string.Format("{0:D8}", volumeApp.FPHMEnd);
                getFpHmDmV2Param.fplx = volumeApp.FPLX;
                getFpHmDmV2Param.fpdm = volumeApp.FPDM;
                getFpHmDmV2Param.nsrsbh = apply.nsrsbh;
                getFpHmDmV2Param.orgId = apply.orgId;
                pttHmDmList.Add(getFpHmDmV2Param);
            }
            return pttHmDmList;
        }

        /// <summary>
        /// 预览号码代码成功
        /// </summary>
        /// <param name="result"></param>
        protected void ProcessWhenSuccess(GetFpHmDmV2Result result)
        {
            // 上传服务器 MQ Message 方式

            TaxMechResult taxMechResult = new TaxMechResult();
            taxMechResult.Returncode = result.Code;
            taxMechResult.Returnmsg = result.Msg;
            // Only the entry list is serialized as the content; Code and Msg travel in the
            // TaxMechResult.
            DoSendReturnMessage(taxMechResult, JsonConvert.SerializeObject(result.FpHmDmV2Params));
            logger.Info("多号段发票号码代码预览结果：" + JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// 预览号码代码失败回调方法
        /// </summary>
        /// <param name="result"></param>
        protected void ProcessWhenFailed(GetFpHmDmV2Result result)
        {
            logger.Info("多号段发票号码代码预览失败。");
            TaxMechResult taxMechResult = new TaxMechResult();
            taxMechResult.Returncode = result.Code;
            taxMechResult.Returnmsg = result.Msg;
            // Every failure path in GetHmDmV2Fun passes an empty list, so the content here is
            // "[]".
            DoSendReturnMessage(taxMechResult, JsonConvert.SerializeObject(result.FpHmDmV2Params));
            logger.Info("失败信息：" + JsonConvert.SerializeObject(result));
        }

        /// <summary>
        /// 回传服务器 MQ Message 方式
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        private void DoSendReturnMessage(TaxMechResult taxMechResult, string content)
        {
            // Send errors, including a parse error in BuildInvoiceReturnResult, are logged and
            // swallowed. When that happens, no message goes out.
            try
            {
                Context context = GetContext();
                InvoiceReturnResult result = BuildInvoiceReturnResult(taxMechResult, content);
                MqMessage<InvoiceReturnResult> mqMessage = new MqMessage<InvoiceReturnResult>
                {
                    Data = result,
                    Context = context
                };
                // The fpqqlsh header takes taxMechResult.Fpqqlsh, which nothing in this class
                // assigns.
                MqHelper.GetInstance().SendReturnMessage<InvoiceReturnResult>(
                    mqMessage, new Dictionary<string, Object> { { "fpqqlsh", taxMechResult.Fpqqlsh } });
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }
        }

        /// <summary>
        /// 组装Context
        /// </summary>
        /// <returns></returns>
        private Context GetContext()
        {
            // Each message gets a new GUID, and Type HmDmV2 marks it as a range-preview reply.
            // Corpid and Nsrsbh are read from the config at send time.
            Context context = new Context
            {
                Id = Guid.NewGuid().ToString(),
                Corpid = AppConfigHelper.GetInstance().Corpid,
                Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                EquipmentCode = _EquipmentCode,
                Type = ContextEnum.HmDmV2.ToString()
            };
            return context;
        }

        /// <summary>
        /// 构建回传服务端信息
        /// </summary>
        /// <param name="taxMechResult"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        protected InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content)
        {
            // The content is parsed back to recover the type. After the rewrite in GetHmDmV2Fun,
            // the first entry's fplx is the requested code, for example "4". An empty "[]" or a
            // null parse leaves InvoiceType as "". Content that is not a JSON list throws here,
            // and DoSendReturnMessage's catch absorbs it.
            var tmpHmDmV2List = JsonConvert.DeserializeObject<List<GetFpHmDmV2Param>>(content);
            InvoiceReturnResult invoiceReturnResult = new InvoiceReturnResult()
            {
                Code = taxMechResult.Returncode,
                Msg = taxMechResult.Returnmsg,
                Content = content,
                InvoiceType = tmpHmDmV2List != null && tmpHmDmV2List.Count > 0 ? tmpHmDmV2List[0].fplx : ""
            };
            return invoiceReturnResult;
        }
    }
}
