/*
 * Handles a stock-count instruction. When the instruction's tax number matches the connected tax
 * device, it reads the device's blank-invoice stock. It then posts an envelope with code, message
 * and the echoed count details to the sendInventory endpoint. A tax-number mismatch or an
 * exception is posted too, with code 9999, and a failed post is only logged.
 */
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.FPInventory
{
    /// <summary>
    /// 发票盘点：响应税务云下发的盘点指令，读取税控设备的空白发票库存，连同盘点信息回传税务云
    /// </summary>
    public static class FPInventory
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 发票盘点
        /// </summary>
        /// <param name="info">结存ID、盘点人、盘点时间、税号、税控设备编码</param>
        public static void GetFPInventory(GetCurFpInventoryInfo info)
        {
            logger.Info("发票盘点：" + JsonConvert.SerializeObject(info));
            // Starts empty so that a failure or a tax-number mismatch still sends items as an
            // empty array.
            List<InvVolumeApp> items = new List<InvVolumeApp>();
            string code;
            string msg;
            try
            {
                // 盘点的税号与当前税控设备的税号一致才读取库存
                if (AbstractTaxDevice.GetTaxDevice().Nsrsbh == info.nsrsbh)
                {
                    items = AbstractTaxDevice.GetTaxDevice().GetFpStock();
                    code = "0000";
                    msg = "成功";
                }
                else
                {
                    code = "9999";
                    msg = "税号不正确";
                }
            }
            catch (Exception ex)
            {
                logger.Error("GetFPInventory Exception:" + "Message: " + ex.Message + Environment.NewLine + "StackTrace: " + ex.StackTrace);
                code = "9999";
                msg = ex.Message;
            }

            // The property names of this anonymous type become the JSON keys, so renaming them
            // changes the payload the server receives.
            var body = new
            {
                code,
                msg,
                datas = new
                {
                    info.inventoryId,
                    info.pdr,
                    info.inventoryDateBegin,
                    info.inventoryDateEnd,
                    info.nsrsbh,
                    info.taxMechCode,
                    items
                }
            };
            RestRequest request = new RestRequest(AppConfigHelper.GetInstance().NetAddr["sendInventory"].Url, Method.POST);
            // No body data is passed, so this sign covers only the timestamp.
            request.AddHeader("sign", SignUtils.Sign(null));
            request.AddParameter("application/json", JsonConvert.SerializeObject(body), ParameterType.RequestBody);
            // Any non-zero result counts as failure; the error text is logged and not rethrown.
            if (peldavik.windows.dzfp.Net.Rest.NetHelper.RepeatExecute(request, out string errorMessage, 2) != 0)
            {
                logger.Error("发票盘点回传失败：" + errorMessage);
                return;
            }
            logger.Info("发票盘点完成");
        }
    }
}
