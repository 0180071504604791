/*
 * BW-device repair service: the database file comes from the config helper's BW version lookup,
 * and IsSuccess always returns a null record, so the flow-number lookup never succeeds on BW.
 */
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using NLog;

namespace peldavik.windows.dzfp.Business.TaxCardService
{
    public partial class BwService : TaxCardService.BaseService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public override string FindDBFile(string strPath, string strNsrsbh)
        {
            string file;
            AppConfigHelper.GetInstance().GetBWSoftVersionAndDBfilename(strPath, out file);
            return file;
        }

        public override void IsSuccess(string file, string strFpqqlsh, string fplx, out DataRepairData dd)
        {
            dd = null;
        }
    }
}
