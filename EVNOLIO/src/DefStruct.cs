using System;

namespace EVNOLIO
{
    /// <summary>
    /// 发票段
    /// </summary>
    public struct InvCodeNum
    {
        /// <summary>
        /// 发票代码
        /// </summary>
        public string InvTypeCode;
        /// <summary>
        /// 发票段
        /// </summary>
        public string InvNum;
    }

    /// <summary>
    /// 离线发票简略信息
    /// </summary>
    public struct InvSimpleDetail
    {
        public string TypeCode;
        /// <summary>
        /// Invoice number kept as an unsigned integer, so it holds no leading zeros.
        /// </summary>
        public uint InvNo;
        public string Index;
        public DateTime OffTime;
    }

    /// <summary>
    /// 发票均价信息
    /// </summary>
    public struct OfflineInvAmount
    {
        /// <summary>
        /// 发票总额，缺省单位（万元）
        /// </summary>
        public double InvTotalAmount;
        /// <summary>
        /// 统计发票的单张平均金额，缺省单位（元）
        /// </summary>
        public double InvAmount;
    }

    /// <summary>
    ///     密码检测结果类型
    /// </summary>
    public enum CheckPasswordResult
    {
        /// <summary>
        ///     报错-税控码不正确
        /// </summary>
        Error_Skpkl = 0,

        /// <summary>
        ///     报错-证书密码不正确
        /// </summary>
        Error_CertPassword = 1,

        /// <summary>
        ///     报错-未知错误
        /// </summary>
        Error_Unknown = 2,

        /// <summary>
        ///     检测成功
        /// </summary>
        Error_Success = 3,

        skpkl_error = Error_Skpkl,
        cert_success_but_skpkl_error = Error_Skpkl,
        cert_error = Error_CertPassword,
        unknown = Error_Unknown,
        Success = Error_Success,
    }

    /// <summary>
    ///     回调函数代理
    /// </summary>
    public delegate void OperateEventHandler(object sender, OperateEventArgs e);

}
