/*
 * Treats data rows as equal when their FPZL, FPDM and FPHM values match as strings.
 */
using System.Collections.Generic;
using System.Data;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    class HXCompare : IEqualityComparer<DataRow>
    {
        public bool Equals(DataRow x, DataRow y)
        {
            if (x["FPZL"].ToString() == y["FPZL"].ToString() && x["FPDM"].ToString() == y["FPDM"].ToString() && x["FPHM"].ToString() == y["FPHM"].ToString())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public int GetHashCode(DataRow obj)
        {
            // A constant hash makes hash-based callers compare every pair through Equals.
            return 0;
        }
    }
}
