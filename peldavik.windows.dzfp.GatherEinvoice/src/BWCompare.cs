/*
 * Treats two invoice rows as equal when fpzl_dm, fpDm and fpHm all match, so Distinct keeps one
 * row per invoice.
 */
using System.Collections.Generic;
using System.Data;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    class BWCompare : IEqualityComparer<DataRow>
    {
        public bool Equals(DataRow x, DataRow y)
        {
            return x["fpzl_dm"].ToString() == y["fpzl_dm"].ToString() && x["fpDm"].ToString() == y["fpDm"].ToString() && x["fpHm"].ToString() == y["fpHm"].ToString();
        }
        public int GetHashCode(DataRow obj)
        {
            // The hash leaves out fpzl_dm; rows equal under Equals still share fpDm and fpHm, so
            // they hash alike.
            return (obj["fpDm"].ToString() + obj["fpHm"].ToString()).GetHashCode();
        }
    }
}
