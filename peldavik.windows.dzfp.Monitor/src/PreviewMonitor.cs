/*
 * Pushes the tax device's invoice code and number state to the platform on a timer. Start asks the
 * platform once whether its push service exists, then starts a timer whose first tick comes after
 * one second. Each tick sets the interval to sixty seconds and reads the device stock. Depending
 * on PreviewGlobalValue.previewType, it then sends either the current code and number or the stock
 * ranges, for each invoice type that has stock. Restart brings the next push forward to one second
 * after a type change, and errors on a tick are logged so the next tick tries again.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Common.Print;
using peldavik.windows.dzfp.Contract.Enums;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Contract.Models.PreviewFPMdoel;
using peldavik.windows.dzfp.GatherEinvoice;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Monitor.monitor
{
    /// <summary>
    /// 代码号码预览推送
    /// 启动时询问平台的推送服务，服务不在时不推送。
    /// 按 PreviewGlobalValue.previewType 把设备各票种的代码号码发给平台：
    /// "PreviewHmdmResultPush" 为当前代码号码，"PreviewHmdmResultV2Push" 为各号段，空为不推送。
    /// </summary>
    public class PreviewMonitor : IMonitor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private Timer _timer;
        /// <summary>
        /// Set only in Start; if the service is absent, nothing is pushed until Start runs again.
        /// </summary>
        private bool _bServiceExist = false;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 推送的票种，设备的库存按票种名称（Fplx.GetNameOfFplx）对应
        /// </summary>
        private static readonly string[] fplxs = { Fplx.EinvoiceCommon, Fplx.EinvoiceSpecial, Fplx.PaperComon, Fplx.PaperSpecial, Fplx.PaperMotor, Fplx.Parper_ZZPT_JP, Fplx.PaperESC };

        public bool Start()
        {
            //平台的推送服务不在时不推送
            _bServiceExist = "true".Equals(PrivateApi.GetPreviewStatus());
            // Elapsed is raised on a thread-pool thread, not on the caller's thread.
            _timer = new Timer();
            _timer.Enabled = true;
            _timer.Interval = 1000;
            _timer.Start();
            //执行方法
            _timer.Elapsed += Check;
            return true;
        }

        public void Restart()
        {
            // 推送类型改变后，1秒后按新类型推送
            _timer.Interval = 1000;
            _timer.Stop();
            _timer.Start();
        }

        private void Check(object source, ElapsedEventArgs e)
        {
            // 首次1秒后推送，之后每60秒推送一次
            _timer.Interval = 60000;
            var type = PreviewGlobalValue.previewType;
            // The early return keeps the timer running, so a type set later is picked up on a
            // following tick.
            if (!_bServiceExist || string.IsNullOrEmpty(type))
            {
                return;
            }
            try
            {
                var device = AbstractTaxDevice.GetTaxDevice();
                var stock = device.GetFpStock();
                PreviewTransferResult result = new PreviewTransferResult
                {
                    nsrsbh = AppConfigHelper.GetInstance().Setting.Nsrsbh,
                    orgcode = AppConfigHelper.GetInstance().Corpid,
                    type = type,
                    previewTransferDtoList = new List<PreviewTransferDto>()
                };
                //设备有票的票种各一项
                foreach (var fplx in fplxs.Where(p => stock.Any(s => s.FPLX == Fplx.GetNameOfFplx(p))))
                {
                    // Each fplx in the array is a numeric string; the current-number branch turns
                    // it into the FPLX enum. For an integer FPHMEnd, {0:D8} zero-pads it to eight
                    // digits, for example 123 becomes 00000123.
                    PreviewTransferDto dto = new PreviewTransferDto { code = "0000", fplx = fplx };
                    if ("PreviewHmdmResultPush" == type)
                    {
                        //设备当前的代码号码
                        CurrentFPDMHM current = device.GetCurFpInfo((FPLX)Convert.ToInt32(fplx));
                        dto.previewTransferItemDto = new PreviewTransferItemDto { fpdm = current.InvTypeCode, fphm = current.InvNum };
                    }
                    else
                    {
                        //各号段，同多号段预览（GetHmDmV2Processor）
                        dto.previewTransferItemDtoList = stock.Where(s => s.FPLX == Fplx.GetNameOfFplx(fplx))
                            .Select(s => new PreviewTransferItemDto { fpdm = s.FPDM, fphm = s.FPHMStart, fphmEnd = string.Format("{0:D8}", s.FPHMEnd) }).ToList();
                    }
                    result.previewTransferDtoList.Add(dto);
                }
                // Sent even when no type has stock, with an empty list.
                PrivateApi.SendPreviewInfo(result);
            }
            catch (Exception ex)
            {
                // Logs the full exception details; the timer keeps running.
                logger.Error("PreviewMonitor Message: " + ex.Message + Environment.NewLine +
                       "StackTrace: " + ex.StackTrace + Environment.NewLine +
                       "InnerException: " + ex.InnerException);
            }
        }

        public void Stop()
        {
            // The null check lets Stop run before Start.
            _timer?.Stop();
        }
    }
}
