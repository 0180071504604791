/*
 * Voids an issued invoice on the tax device and reports the outcome. InvalidInvoice backs up the
 * request data to disk, marks the invoice history row REVOKING, calls the device, and then hands
 * an InvalidInvoiceResult to ProcessWhenSuccess or ProcessWhenFailed. Both of those send the
 * result back over the message queue first, then write the final history status and refresh the
 * UI. DoSendReturnMessage only logs queue errors, so a queue failure never stops the local status
 * update. All invalidations run under one static lock, so they are serialized across every
 * instance.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Net.MQ;
using Newtonsoft.Json;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.TaxDevice;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Net.MQ.Connector;
using peldavik.windows.dzfp.Common;

namespace peldavik.windows.dzfp.Business.Invalid
{
    public class PinvoiceInvalidProcessor : IInvalidInvoiceProcessor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The lock is static, so two processors for different equipment codes still never drive
        /// the device at the same time.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Equipment code written into the context of every reply this instance sends.
        /// </summary>
        private string _EquipmentCode = "";

        public PinvoiceInvalidProcessor(string EquipmentCode = "")
        {
            _EquipmentCode = EquipmentCode;
            // Only the empty string falls back to the configured code; any other value the caller
            // supplies is used as given.
            if (_EquipmentCode == "")
            {
                _EquipmentCode = AppConfigHelper.GetInstance().Setting.EquipmentCode;
            }
        }

        /// <summary>
        /// 作废发票的业务处理过程
        /// 1. 备份要作废发票的发票业务数据
        /// 2. 更新本地数据库
        /// 3. 调用税控接口作废发票
        /// 4. 如果作废发票成功，则更新本地数据库
        /// 5. 如果作废发票成功，则上传服务器
        /// </summary>
        /// <param name="apply"></param>
        public bool InvalidInvoice(InvoiceApply apply)
        {
            lock (_lock)
            {
                try
                {
                    // Backup errors are logged inside BackupInputFile and never abort the
                    // invalidation.
                    BackupInputFile(apply);
                    //更新本地数据库
                    //发票申请表
                    var invoiceHis = new InvoiceHis()
                    {
                        Fpqqlsh = apply.Fpqqlsh,
                        Status = InvoiceHisEnum.REVOKING.ToString(),
                        Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    };
                    // The row is marked in progress before the device is called, so the UI refresh
                    // below shows the pending state.
                    Db.GetInstance().UpdateInvoiceHisStatus(invoiceHis);
                    // 刷新首页UI界面
                    NoticeEventClass.RefreshInvoice();

                    // apply.Data is the JSON request body. It supplies the invoice code and number
                    // that are passed to the device and echoed in every result.
                    var param = JsonConvert.DeserializeObject<InvalidInvoiceParam>(apply.Data);

                    //调用税控进行发票作废
                    var device = AbstractTaxDevice.GetTaxDevice();
                    logger.Info($"{FPLXExtern.GetName((FPLX)apply.Fplx)}作废");
                    // The invoice type arrives as a number and is cast to FPLX. A false return, as
                    // opposed to an exception, produces code 9001.
                    var invoiceresult = device.WasteInvioce((FPLX)apply.Fplx, param.FpDm, param.FpHm);
                    if (invoiceresult)
                    {
                        var result = new InvalidInvoiceResult()
                        {
                            Fpqqlsh = apply.Fpqqlsh,
                            Code = "0000",
                            Msg = "发票作废成功",
                            FpDm = param.FpDm,
                            FpHm = param.FpHm
                        };
                        ProcessWhenSuccess(result);
                    }
                    else
                    {
                        logger.Error("发票作废失败，开始更新本地数据库、上传失败信息");
                        var result = new InvalidInvoiceResult()
                        {
                            Fpqqlsh = apply.Fpqqlsh,
                            Code = "9001",
                            Msg = "发票作废失败",
                            FpDm = param.FpDm,
                            FpHm = param.FpHm
                        };
                        ProcessWhenFailed(result);
                        return false;
                    }
                    return true;
                }
                catch (DatabaseException ex)
                {
                    logger.Info("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);

                    var param = JsonConvert.DeserializeObject<InvalidInvoiceParam>(apply.Data);

                    var result = new InvalidInvoiceResult()
                    {
                        Fpqqlsh = apply.Fpqqlsh,
                        Code = "0000",
                        Msg = "作废成功",
                        FpDm = param.FpDm,
                        FpHm = param.FpHm
                    };
                    ProcessWhenSuccess(result);
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
                    var param = JsonConvert.DeserializeObject<InvalidInvoiceParam>(apply.Data);
                    // Code that throws can attach user-facing text under Data["BusinessMsg"].
                    // Without it, the generic tax-disk connection message is reported with code
                    // 9999.
                    string msg = ex.Data["BusinessMsg"]?.ToString();
                    if (string.IsNullOrEmpty(msg))
                    {
                        msg = "税控盘连接失败";
                    }
                    var result = new InvalidInvoiceResult()
                    {
                        Fpqqlsh = apply.Fpqqlsh,
                        Code = "9999",
                        Msg = msg,
                        FpDm = param.FpDm,
                        FpHm = param.FpHm
                    };
                    ProcessWhenFailed(result);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the result to the server, then sets the history row to REVOKED with the result
        /// message and shows a success popup.
        /// </summary>
        protected void ProcessWhenSuccess(InvalidInvoiceResult result)
        {
            var taxMechCommand = new TaxMechResult()
            {
                Fpqqlsh = result.Fpqqlsh,
                Returncode = result.Code,
                Returnmsg = result.Msg
            };
            // The content is the serialized InvalidInvoiceResult, so the receiver gets the invoice
            // code and number alongside the return code.
            DoSendReturnMessage(taxMechCommand, JsonConvert.SerializeObject(result));

            //更新发票表
            var invoiceHis = new InvoiceHis()
            {
                Fpqqlsh = result.Fpqqlsh,
                Status = InvoiceHisEnum.REVOKED.ToString(),
                ErrorMsg = result.Msg,
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            Db.GetInstance().UpdateInvoiceHisStatus(invoiceHis);

            logger.Info($"更新发票申请：{result.Fpqqlsh}");
            // 刷新首页UI界面
            NoticeEventClass.RefreshInvoice();
            NoticeEventClass.ShowPopMsg("作废成功", "提示");
        }

        /// <summary>
        /// Follows the same sequence as ProcessWhenSuccess but writes REVOKE_FAILED. The failure
        /// reason is appended to the popup text, so a 9999 result with no business message shows
        /// the default connection-failure text.
        /// </summary>
        protected void ProcessWhenFailed(InvalidInvoiceResult result)
        {
            logger.Info("上传服务器。");
            var taxMechCommand = new TaxMechResult()
            {
                Fpqqlsh = result.Fpqqlsh,
                Returncode = result.Code,
                Returnmsg = result.Msg
            };
            DoSendReturnMessage(taxMechCommand, JsonConvert.SerializeObject(result));

            //更新发票表
            var invoiceHis = new InvoiceHis()
            {
                Fpqqlsh = result.Fpqqlsh,
                Status = InvoiceHisEnum.REVOKE_FAILED.ToString(),
                ErrorMsg = result.Msg,
                Ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };
            Db.GetInstance().UpdateInvoiceHisStatus(invoiceHis);

            logger.Info($"更新发票申请：{result.Fpqqlsh}");
            // 刷新首页UI界面
            NoticeEventClass.RefreshInvoice();
            NoticeEventClass.ShowPopMsg("作废失败，" + result.Msg, "提示");
        }

        #region 发票上传服务器
        /// <summary>
        /// Wraps the result in an MqMessage with a fresh context and sends it with an fpqqlsh
        /// header holding the request serial number. Every exception is logged and swallowed, so
        /// callers still go on to update the database.
        /// </summary>
        private void DoSendReturnMessage(TaxMechResult taxMechResult, string content)
        {
            try
            {
                var context = GetContext();
                var returnResult = BuildInvoiceReturnResult(taxMechResult, content);
                var message = new MqMessage<InvoiceReturnResult>
                {
                    Data = returnResult,
                    Context = context
                };
                var headers = new Dictionary<string, object> { { "fpqqlsh", taxMechResult.Fpqqlsh } };
                MqHelper.GetInstance().SendReturnMessage(message, headers);
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }

        }
        /// <summary>
        /// Each call gets a new GUID id. The corp id and taxpayer number come from the current app
        /// configuration, and the equipment code comes from this instance.
        /// </summary>
        private Context GetContext()
        {
            return new Context()
            {
                Id = Guid.NewGuid().ToString(),
                Corpid = AppConfigHelper.GetInstance().Corpid,
                Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                EquipmentCode = _EquipmentCode,
                Type = ContextEnum.InventoryOutHandle.ToString()
            };
        }
        /// <summary>
        /// Copies the return code and message from the tax result and tags the payload with the
        /// INVOICE_TYPE enum name.
        /// </summary>
        protected InvoiceReturnResult BuildInvoiceReturnResult(TaxMechResult taxMechResult, string content)
        {
            return new InvoiceReturnResult()
            {
                Code = taxMechResult.Returncode,
                Msg = taxMechResult.Returnmsg,
                Content = content,
                InvoiceType = InvoiceReturnResultEnum.INVOICE_TYPE.ToString()
            };
        }
        #endregion

        #region 备份税控相关文件
        /// <summary>
        /// Writes the raw request JSON to an invoice folder under the user's Documents directory.
        /// The file name is built from the invoice-type name, the invalidation marker and the
        /// request serial number, so a repeat request with the same serial number overwrites the
        /// earlier file.
        /// </summary>
        private void BackupInputFile(InvoiceApply invoiceApply)
        {
            try
            {
                string localPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\YYEinvoiceClientV2\invoice";
                // The folder is created on demand the first time a backup is written.
                if (!System.IO.Directory.Exists(localPath))
                {
                    System.IO.Directory.CreateDirectory(localPath);
                }
                System.IO.File.WriteAllText(localPath + System.IO.Path.DirectorySeparatorChar + Fplx.GetNameOfFplx(invoiceApply.Fplx.ToString()) + "_作废_" + invoiceApply.Fpqqlsh + ".json", invoiceApply.Data, Encoding.GetEncoding("UTF-8"));
            }
            catch (Exception ex)
            {
                logger.Error("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }
        }
        #endregion

    }
}
