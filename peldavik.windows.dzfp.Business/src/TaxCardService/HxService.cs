/*
 * Adapts the base tax card service to a device whose tax software database is read only. It builds
 * the database path from the device's taxpayer number and device ID and delegates result checks to
 * ModelData. Before issuing special or electronic invoices, it checks the device's current invoice
 * number against the configured volume.
 */
using NLog;
using System;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.HXDBReader;
using peldavik.windows.dzfp.Helpers;
using peldavik.windows.dzfp.TaxDevice;

namespace peldavik.windows.dzfp.Business.TaxCardService
{
    public class HxService : BaseService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The strNsrsbh argument is not used, because the folder name comes from the device. For
        /// example, taxpayer A, device B and file name C give strPath\Bin\A.B\C for the old
        /// software version and strPath\A.B\bin\C otherwise.
        /// </summary>
        public override string FindDBFile(string strPath, string strNsrsbh)
        {
            var td = AbstractTaxDevice.GetTaxDevice();
            String strDBFile;
            var strNsrsbh1 = td.Nsrsbh;
            var strJqbh1 = td.TaxDeviceID;
            var strBwName = HxConfigHelper.GetHXDBname();
            if (HxConfigHelper.GetHxSoftFolder().Version == HxVersion.Old)
            {
                strDBFile = System.IO.Path.Combine(strPath, "Bin", strNsrsbh1 + "." + strJqbh1, strBwName);
            }
            else
            {
                strDBFile = System.IO.Path.Combine(strPath, strNsrsbh1 + "." + strJqbh1, "bin", strBwName);
            }
            return strDBFile;
        }

        /// <summary>
        /// 税控软件数据库只读，修复的发票不回写
        /// </summary>
        public override void RepariTaxSoftDB(DataRepairData dd, string fplx)
        {
            logger.Info("航信设备不回写税控软件数据库，流水号：" + dd?.fpqqlsh);
        }

        public override void IsSuccess(string file, string strFpqqlsh, string fplx, out DataRepairData dd)
        {
            var setting = AppConfigHelper.GetInstance().Setting;
            // Fills dd by looking up the serial in the given database file through
            // ModelData.IsInDB.
            ModelData.IsInDB(file, strFpqqlsh, out dd);
        }


        /// <summary>
        /// 打开发票
        /// 1. 判断是否开专票
        /// 2. 获取当前发票代码号码
        /// 3. 判断当前发票代码号码是否和程序卷中的发票代码号码一致
        /// 4. 2017年8月30日 对专票的开票进行卷的判断
        /// 
        /// </summary>
        /// <param name="xml"></param>
        /// <param name="fplx"></param>
        /// <returns></returns>
        public override Fpxx OpenInvoice(string xml, FPLX fplx)
        {
            var curFpInfo = AbstractTaxDevice.GetTaxDevice().GetCurFpInfo(fplx);
            var invoiceTypeCode = curFpInfo.InvTypeCode;//代码
            var invoiceNumber = curFpInfo.InvNum;//号码
            var fpvior = AppConfigHelper.GetInstance().Setting.ptVolumeInfo;
            // Only special and electronic invoices are checked, and only when EnableSetVolume is Y
            // in any letter case and volume info exists; every other case goes straight to the
            // base class.
            if (fplx == FPLX.ZYFP || fplx == FPLX.Elec)
            {
                if (AppConfigHelper.GetInstance().GetEnableSettings().EnableSetVolume.Equals("Y", StringComparison.OrdinalIgnoreCase) && fpvior != null)
                {
                    // The number must fall in the volume's range, Fphm through Fphm + Number - 1,
                    // so Fphm 100 with Number 50 accepts 100 to 149. int.Parse throws on a
                    // non-numeric value, and that exception reaches the caller.
                    if (invoiceTypeCode.Equals(fpvior.Fpdm) && int.Parse(invoiceNumber) >= int.Parse(fpvior.Fphm) &&
                        int.Parse(invoiceNumber) <= int.Parse(fpvior.Fphm) + fpvior.Number - 1)
                    {
                        //程序的信息和税盘的发票信息一致
                        //开票
                        return base.OpenInvoice(xml, fplx);
                    }
                    else
                    {
                        throw new Exception("卷信息错误，税盘中当前发票代码号码与当前卷中的发票号码范围不匹配！请关闭服务重新设置发票卷信息后再开票！");
                    }
                }
                else
                {
                    return base.OpenInvoice(xml, fplx);
                }
            }
            else
            {
                return base.OpenInvoice(xml, fplx);
            }
        }



    }
}
