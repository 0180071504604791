/*
 * A contract for a source that returns a list of gathered e-invoice data.
 */
using System.Collections.Generic;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.GatherEinvoice
{
    public interface IGatherData
    {
        List<GatherEinvoiceData> GetEinvoiceDatas();
    }
}
