/*
 * Finds invoice requests left in an in-process state, works out whether the tax device actually
 * issued them, and reports each outcome through the receive-message processor chosen for that
 * request. RepairFromDBandTaxcard is the shared probe. It first asks the device-specific
 * BaseService to search the tax software database by flow number. If that finds nothing, it falls
 * back to the previewed invoice code and number, and it skips that fallback when the history table
 * already holds the pair. DataRepairFun sweeps every in-process request, DoRepair runs that sweep
 * under a static lock, and RepairBeforeOpenInvoice runs the same probe for one request. A small
 * JSON file also keeps the last invoice status between runs.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using peldavik.windows.dzfp.Business.Receive;
using peldavik.windows.dzfp.Business.TaxCardService;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Interfaces;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.DB;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business
{
    public static class DataRepair
    {
        /// <summary>
        /// Fpjz codes: "0" marks an electronic invoice and "1" a paper one, the same values
        /// ProcesserFactory matches on.
        /// </summary>
        public const string Einvoice = "0";
        public const string Paper = "1";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared lock object; DoRepair holds it for the whole sweep, so concurrent DoRepair calls
        /// run one sweep at a time.
        /// </summary>
        public static object _lockRepair = new object();
        /// <summary>
        /// For each in-process request, a non-null repair record means the invoice was found issued
        /// and the request is completed as a success; otherwise the request is failed with a
        /// message asking for it to be issued again. The try encloses the whole loop, so an
        /// exception on one request is logged and the remaining requests are abandoned for this
        /// sweep.
        /// </summary>
        public static void DataRepairFun()
        {
            try
            {               
                var inprocessapply = Db.GetInstance().GetAllInvoiceApplysInprocess().ToList();
                foreach (var newapply in inprocessapply)
                {
                    DataRepairData  dd = null ;
                    IReceiveMsg msgProcessor = ProcesserFactory.GetReceiveMsgProcesser(newapply);
                    // The decision below rests on dd alone, not on the bool this call returns.
                    RepairFromDBandTaxcard(newapply,out dd);
                   if (dd != null)
                   {
                        logger.Info("发票" + newapply.Fpqqlsh + "修复成功");
                        msgProcessor.DataRepairWhenSuccess(dd);
                    }
                   else
                   {
                        msgProcessor.ProcessWhenFailed(newapply.Fpqqlsh, "开票中数据修复（发票未开出，请重新开票)");
                   }                
                }            
            }
            catch (Exception ex)
            {
                logger.Error("DataRepairFun Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);
            }
        }

        /// <summary>
        /// Returns true when the device already holds an issued invoice for this flow number,
        /// whether or not its data matches. Returns false when the stored row was already marked
        /// repaired or when no issued invoice was found.
        /// </summary>
        public static bool RepairBeforeOpenInvoice(InvoiceApply newapply )
        {
            // The stored row is reloaded by flow number, so the repair flag and the previewed code
            // and number come from the database.
            var apply = Db.GetInstance().GetInvoiceApplyByFpqqlsh(newapply.Fpqqlsh);
            // A row already flagged '1' is not probed again, so a conflict is reported only once;
            // this path returns false, the same as when nothing is found.
            if (apply.IsInvoiceRepaired == '1')
            {
                logger.Info("该发票"+newapply.Fpqqlsh+"已经被修复过 ，本次停止" );
                return false; 
            }
            DataRepairData dd;          
            RepairFromDBandTaxcard(apply, out dd);      
            if (dd != null)
            {
                IReceiveMsg msgProcessor = ProcesserFactory.GetReceiveMsgProcesser(apply);
                // The comparison handler is picked by the incoming request's Fplx, while the
                // message processor above is picked by the stored row.
                var tmm = AbstractReceiveMsg2.GetRepairInvioceFromTaxdeviceHander(newapply.Fplx.ToString());
                EinvoiceData eNewApply = tmm.ConvertToEinoivceData(newapply.Data);
                EinvoiceData eCurApply = tmm.ConvertToEinoivceData(apply.Data);
                // Both the incoming and the stored data are converted to EinvoiceData and
                // compared. On a mismatch the row is flagged '1', so the next call stops at the
                // check above, and the request is failed with the issued code and number in the
                // message.
                var result = tmm.CompareApplyDataWithTaxcardData(eNewApply, eCurApply);
                if (!result)
                {
                    var msg = "发票代码：" + dd.fpDm + "发票号码:" + dd.fpHm + "已在税盘中成功开出，请进行确认避免开票重复";                  
                    Db.GetInstance().UpdateRepairSatus(newapply.Fpqqlsh,'1');
                    msgProcessor.ProcessWhenFailed(newapply.Fpqqlsh, msg);
                    return true;
                    
                }           
                // The data matches, so the issued invoice is reported as this request's success.
                logger.Info("发票" + apply.Fpqqlsh + "修复成功");
                msgProcessor.DataRepairWhenSuccess(dd);
                return true; 
            }
            return false;
        }

        /// <summary>
        /// Returns true with dd set when the invoice is found. The device service first searches
        /// the tax software database by flow number. Without both previewed values the repair
        /// stops. If the history table already has that code and number it also stops. Otherwise
        /// the invoice-type handler queries the tax device itself. On both stop branches dd is
        /// null. On a BW device the first lookup always yields null, so repair there depends on the
        /// previewed code and number.
        /// </summary>
        public static bool RepairFromDBandTaxcard(InvoiceApply repairedApply,out DataRepairData dd)
        {
            var file = DBHelper.FindDBFile(AppConfigHelper.GetInstance().Setting.SoftFolder);
            logger.Info("开始单据修复流水号：" + repairedApply.Fpqqlsh + ",prefpdm:" + repairedApply.PreFPDM+ "prefphm:"+ repairedApply.PreFPHM);
            BaseService.CreateInstance().IsSuccess(file, repairedApply.Fpqqlsh, repairedApply.Fplx.ToString(), out dd);
            if (dd != null)
            {
                logger.Info("发票" + repairedApply.Fpqqlsh + "从数据库中修复成功");
                return true;              
            }
            else
            {
                // Both previewed values are needed for the history check and the device query;
                // either one being null or empty ends the repair.
                if (string.IsNullOrEmpty(repairedApply.PreFPDM) || string.IsNullOrEmpty(repairedApply.PreFPHM))
                {
                    logger.Info("未获取到预览代码号码，停止从税盘修复");
                    dd = null;
                    return false;
                }
                if (!Db.GetInstance().IsInvoiceExistInHis(repairedApply.PreFPDM, repairedApply.PreFPHM))
                {                  
                    var msgProcessor = Receive.AbstractReceiveMsg2.GetRepairInvioceFromTaxdeviceHander(repairedApply.Fplx.ToString());
                    return msgProcessor.RepairFPFromTaxcard(repairedApply, out dd); 
                }
                else
                {
                    logger.Info("流水号：" + repairedApply.Fpqqlsh + "发票代码:" + repairedApply.PreFPDM + "号码" + repairedApply.PreFPHM + "在税务云已开出，停止修复");
                    return false;
                }              
            }
        }
        
        /// <summary>
        /// Routes a code and number lookup to the query for the current device type; BW and HX are
        /// handled, and any other type, UKEY included, throws.
        /// </summary>
        private static bool IsInvoiceExistInTaxSoftwareDB(string fpdm,string fphm,string fplx)
        {
            var file = AppConfigHelper.GetInstance().Setting.SoftFolder;
            var tdty = TaxDevice.AbstractTaxDevice.GetDeviceType();
            if (tdty == DeviceType.BW)
            {
              return   IsInvoiceInDBBW(fpdm,fphm,fplx);
            }
            else
            if(tdty == DeviceType.HX)
            {
                var state = IsInvoiceInDBHX(fpdm,fphm);
                return state;
            }
            throw new Exception("未知税控设备类型："+tdty);            
        }

        private static bool IsInvoiceInDBBW(string fpdm, string fphm, string fplx)
        {
            // Fplx "5" is looked up in jdc_fpkj, every other type in zzs_fpkj.
            string table = "zzs_fpkj";
            if (fplx == "5")
            {
                table = "jdc_fpkj";
            }
            // The values are pasted into the SQL text, so each single quote is doubled to keep it
            // inside the literal (O'1 becomes O''1); null becomes an empty string.
            var safeFpdm = (fpdm ?? string.Empty).Replace("'", "''");
            var safeFphm = (fphm ?? string.Empty).Replace("'", "''");
            var strSql = "select count(*) from "+table +" where fphm like '"+safeFphm+ "' and fpdm like '"+safeFpdm+"'";
            var file = AppConfigHelper.GetInstance().Setting.SoftFolder;
            AbstractTaxDevice device = AbstractTaxDevice.GetTaxDevice();
            DataTable dt;
            BWDBReader.BWDBHelper.QueryTable(strSql, file, device.Nsrsbh, device.TaxDeviceID, out dt);
            // Reads the single count cell; any count above zero means the pair exists.
            return Convert.ToInt32( dt.Rows[0][0].ToString())>0;
        }
        private static bool IsInvoiceInDBHX(string fpdm, string fphm)
        {
            var safeFpdm = (fpdm ?? string.Empty).Replace("'", "''");
            var safeFphm = (fphm ?? string.Empty).Replace("'", "''");
            var strSql = "select count(*) from XXFP where fphm like '" + safeFphm + "' and fpdm like '" + safeFpdm + "'";
            var file = AppConfigHelper.GetInstance().Setting.SoftFolder;
            AbstractTaxDevice device = AbstractTaxDevice.GetTaxDevice();         
            // HX data is read through the gather class, built with the current time and the
            // device's taxpayer number and device ID.
            GatherInoviceData inovice =  new GatherEinvoice.GatherHXNormalInvoice(file, DateTime.Now, device.Nsrsbh, device.TaxDeviceID);
            DataTable ta = inovice.GetDataTable(strSql);
            return Convert.ToInt32(ta.Rows[0][0].ToString()) > 0;
        }

        /// <summary>
        /// Entry point for a repair sweep. The lock serialises concurrent calls, and the catch logs
        /// anything that escapes, although DataRepairFun already logs its own exceptions.
        /// </summary>
        public static void DoRepair()
        {
            lock (_lockRepair)
            {
                try
                {
                    DataRepairFun();
                }
                catch (Exception ex)
                {
                    logger.Error("Message: " + ex.Message + System.Environment.NewLine + "StackTrace: " + ex.StackTrace + System.Environment.NewLine + "InnerException: " + ex.InnerException);

                }
            }
        }

        /// <summary>
        /// For each in-process history row with Fpjz "0", re-sends its stored data and error
        /// message to the MQ as a notice with result type InquiryUploadRedInfo and code "0000";
        /// rows with any other Fpjz are left alone.
        /// </summary>
        private static void RepairInvoiceHis()
        {
           var inhis =  Db.GetInstance().GetInprocessHisData().ToList();
            foreach (var item in inhis)
            {
                if (item.Fpjz == "0")
                {
                    var invoceType = Net.MQ.InvoiceReturnResultEnum.InquiryUploadRedInfo.ToString();
                    var result = new Net.MQ.InvoiceReturnResult
                    {
                        Code = "0000",
                        Msg = item.ErrorMsg,
                        Content = item.Data,
                        InvoiceType = invoceType
                    };
                    // Each message gets a fresh GUID as its context Id; the flow number travels
                    // only in the header dictionary.
                    var tmpContext = new Contract.Models.Context
                    {
                        Id = Guid.NewGuid().ToString(),
                        Corpid = AppConfigHelper.GetInstance().Corpid,
                        Nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                        EquipmentCode = AppConfigHelper.GetInstance().Setting.EquipmentCode,
                        Type = Net.MQ.ContextEnum.Notice.ToString()
                    };
                    var mqMsg = new Net.MQ.MqMessage<Net.MQ.InvoiceReturnResult>
                    {
                        Data = result,
                        Context = tmpContext
                    };
                    var dic = new Dictionary<string, object> { { "fpqqlsh", item.Fpqqlsh } };
                    Net.MQ.Connector.MqHelper.GetInstance().SendReturnMessage(mqMsg
                            , dic);
                }
            }
        }
        /// <summary>
        /// Reloads the request by flow number and hands it to its processor's failure repair; a
        /// missing row is only logged. The completion log is written whatever DataRepairWhenFailed
        /// returns.
        /// </summary>
        public static void DataRepairFailedFpqqlsh(string Fpqqlsh)
        {

            var newapply = Db.GetInstance().GetInvoiceApplyByFpqqlsh(Fpqqlsh);
            if (newapply == null)
            {
                logger.Info("开票失败流水号" + Fpqqlsh + "数据库中不存在");
                return;
            }
            IReceiveMsg msgProcessor = ProcesserFactory.GetReceiveMsgProcesser(newapply);
            msgProcessor.DataRepairWhenFailed(newapply);
            logger.Info("开票失败流水号" + Fpqqlsh + "重开完成");

        }

        /// <summary>
        /// Reads the last saved status from InoiceStatus.json; when the read gives null, it
        /// defaults to Fplx "3" with IsInoiceOpened true.
        /// </summary>
        public static InvoiceStatus GetLastInoiceStatus()
        {
            var lastinoice = ConfigFileHelper.ReadConfig<InvoiceStatus>("InoiceStatus.json");
            if (lastinoice == null)
            {
                lastinoice = new InvoiceStatus { Fplx = "3", IsInoiceOpened = true };
            }
            return lastinoice;
        }
        /// <summary>
        /// A null status is ignored, so the file keeps its previous content.
        /// </summary>
        public static void SaveInvoiceStatus(InvoiceStatus status)
        {
            if (status != null)
            {
                ConfigFileHelper.SaveConfig("InoiceStatus.json", status);
            }
        }
    }
}
