/*
 * Queries the disk with a JKSJCX request and copies ptlx, ptxh, lxkpsc, lxzsljje and dzkpxe from
 * the reply into a new object. Every failure, including from the disk call, is swallowed, so the
 * caller always gets an object, possibly holding only default values.
 */
namespace EVNOLIO
{
    internal class JKSJCX
    {
        internal string ptlx;
        internal string ptxh;
        internal int lxkpsc;
        internal double lxzsljje;
        internal string dzkpxe;

        internal static JKSJCX Operate(string nsrsbh, string skpbh, string skpkl, string fplxdm, bool triggerOperateFailed = true)
        {
            // 调用skpc.dll
            Skpc skpc = new Skpc("JKSJCX", "监控数据查询");
            skpc.AddNode("nsrsbh", nsrsbh);
            skpc.AddNode("skpbh", skpbh);
            skpc.AddNode("skpkl", skpkl);
            skpc.AddNode("fplxdm", fplxdm);

            JKSJCX jksjcx = new JKSJCX();

            try
            {
                // Fields are read in order and GetValue throws on a missing node, so a missing
                // ptxh leaves lxkpsc at 0, lxzsljje at 0 and dzkpxe null.
                skpc.Operate(triggerOperateFailed);
                jksjcx.ptlx = skpc.GetValue("ptlx");
                jksjcx.ptxh = skpc.GetValue("ptxh");

                string lxkpsc = skpc.GetValue("lxkpsc");
                // An empty lxkpsc or lxzsljje keeps the numeric default of 0 instead of failing on
                // Parse.
                if (!string.IsNullOrEmpty(lxkpsc)) { jksjcx.lxkpsc = int.Parse(lxkpsc); }

                string lxzsljje = skpc.GetValue("lxzsljje");
                if (!string.IsNullOrEmpty(lxzsljje)) { jksjcx.lxzsljje = double.Parse(lxzsljje); }

                jksjcx.dzkpxe = skpc.GetValue("dzkpxe");
            }
            catch { }

            return jksjcx;
        }
    }
}
