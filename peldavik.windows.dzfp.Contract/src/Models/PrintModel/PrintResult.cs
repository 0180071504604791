/*
 * Print reply that carries code, msg, status, corpid and fpqqlsh, plus a list of EnvoiceHis
 * entries, each a fpDm and fpHm pair.
 */
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models.PrintModel
{
    public class PrintResult
    {
        public string code { get; set; }
        public string msg { get; set; }
        public string status { get; set; }
        public List<EnvoiceHis> list { get; set; }
        public string corpid { get; set; }
        public string fpqqlsh { get; set; }
    }
    public class EnvoiceHis{
        public string fpDm { get; set; }
        public string fpHm { get; set; }
    }
}
