/*
 * Tax card service for a device whose tax software database is read only, so repairs are only
 * logged and no repair data is produced.
 */
using NLog;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Business.TaxCardService
{
    public class UkeyService : BaseService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Ignores strNsrsbh; the path comes from the software version found under strPath.
        /// </summary>
        public override string FindDBFile(string strPath, string strNsrsbh)
        {
            string strDBFile;
            AppConfigHelper.GetInstance().GetBWSoftVersionAndDBfilename(strPath, out strDBFile);//根据版本找到开票软件
            return strDBFile;
        }

        /// <summary>
        /// 税控软件数据库只读，修复的发票不回写
        /// </summary>
        public override void RepariTaxSoftDB(DataRepairData dd, string fplx)
        {
            logger.Info("UKey设备不回写税控软件数据库，流水号：" + dd?.fpqqlsh);
        }

        public override void IsSuccess(string file, string strFpqqlsh, string fplx, out DataRepairData dd)
        {
            // Always null, so callers get no repair data from this device.
            dd = null;
        }

    }
}
