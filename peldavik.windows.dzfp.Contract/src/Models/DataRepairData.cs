using YYTC;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// Carries both the red-letter values and the blue-letter values one repair needs.
    /// </summary>
    public class DataRepairData
    {
        /// <summary>
        /// isHasOfd
        /// </summary>
        public bool IsHasOfd { get; set; }
        /// <summary>
        /// 红冲发票信息
        /// </summary>
        public Fpxx HXFPXX { get; set; }
        /// <summary>
        /// 发票类型
        /// </summary>
        public FPLX Fplx { get; set; }
        /// <summary>
        /// 发票号码（红字）
        /// </summary>
        public string fpHm;
        /// <summary>
        /// 发票代码（红字）
        /// </summary>
        public string fpDm;
        /// <summary>
        /// 备注（红字）
        /// </summary>
        public string bz;
        /// <summary>
        /// 发票密文（蓝字）
        /// </summary>
        public string fpMw;
        /// <summary>
        /// 编码（蓝字）
        /// </summary>
        public string jqbh;
        /// <summary>
        /// 校验码（蓝字）
        /// </summary>
        public string jym;
        /// <summary>
        /// 开票日期（蓝字）
        /// </summary>
        public string kprq;
        /// <summary>
        /// （蓝字）
        /// </summary>
        public string fpqqlsh;
        /// <summary>
        /// This Fpxx comes from a different namespace than HXFPXX above, so the two are distinct
        /// types despite the shared name.
        /// </summary>
        public EVNOLIO.Print.Fpxx BWFPXX { get; set; }
    }
}
