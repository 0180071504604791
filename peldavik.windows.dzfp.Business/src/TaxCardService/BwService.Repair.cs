/*
 * Overrides tax software database repair for BW devices to do nothing but log fpqqlsh; a null dd
 * logs an empty number.
 */
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Business.TaxCardService
{
    public partial class BwService
    {
        /// <summary>
        /// 百望税控软件数据库只读（IsSuccess也不查库），修复的发票不回写
        /// </summary>
        public override void RepariTaxSoftDB(DataRepairData dd, string fplx)
        {
            logger.Info("百望设备不回写税控软件数据库，流水号：" + dd?.fpqqlsh);
        }
    }
}
