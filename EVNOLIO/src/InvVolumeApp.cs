namespace EVNOLIO
{
    /// <summary>
    /// 发票领购信息类
    /// </summary>
    public class InvVolumeApp
    {
        /// <summary>
        /// 发票类型代码
        /// </summary>
        public string fplxdm;
        /// <summary>
        /// 领购单发票代码
        /// </summary>
        public string fpdm;
        /// <summary>
        /// 发票起始号码
        /// </summary>
        public string qshm;
        /// <summary>
        /// 发票终止号码
        /// </summary>
        public string zzhm;
        /// <summary>
        /// 发票份数
        /// </summary>
        public string fpfs;
        /// <summary>
        /// 发票使用状态
        /// </summary>
        public string syfs;
        /// <summary>
        /// 领购日期
        /// </summary>
        public string lgrq;
        /// <summary>
        /// 领购人员
        /// </summary>
        public string lgry;
        /// <summary>
        /// 单张发票开票限额
        /// </summary>
        public string dzkpxe;
    }
}
