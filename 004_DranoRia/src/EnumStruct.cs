namespace DranoRia
{
    /// <summary>
    /// 发票类型
    /// 0-增值税专用发票
    /// 2-增值税普通发票
    /// 12-机动车销售统一发票
    /// 11-通用机打发票
    /// 41-增值税卷式发票
    /// 51-增值税电子普通发票
    /// </summary>
    public enum FPLX
    {
        /// <summary>增值税专用发票</summary>
        ZYFP = 0,
        /// <summary>增值税普通发票</summary>
        PTFP = 2,
        /// <summary>机动车销售统一发票</summary>
        JDCFP = 12,
        /// <summary>通用机打发票</summary>
        HYFP = 11,
        /// <summary>增值税卷式发票</summary>
        JSFP = 41,
        /// <summary>增值税电子普通发票</summary>
        DZFP = 51
    }

    /// <summary>
    /// 可开具项目枚举
    /// </summary>
    public enum ZYFP_LX
    {
        /// <summary>增值税专用发票</summary>
        ZYFP = 0,
        /// <summary>化工、石油产品</summary>
        HYSY = 1,
        /// <summary>食糖、原油</summary>
        SNY = 2,
        /// <summary>食糖、原油(对端自动转换)</summary>
        SNY_DDZG = 3,
        /// <summary>粮油制品(非食用植物油)</summary>
        RLY = 4,
        /// <summary> 
        /// 粮油(对端自动转换)
        /// </summary>
        RLY_DDZG = 5,       
        /// <summary>
        /// 新机动车销售统一发票-延长质保
        /// </summary>
        XT_YCL = 6,
        /// <summary>
        /// 新机动车销售统一发票-延长赔偿保险
        /// </summary>
        XT_CCP = 7,
        /// <summary>
        /// 农产品(销售)
        /// </summary>
        NCP_XS = 8,
        /// <summary>
        /// 农产品(收购)
        /// </summary>
        NCP_SG = 9,
        /// <summary>
        /// 金融服务（贷款利息）
        /// </summary>
        JZ_50_15 = 10,
        /// <summary>
        /// 成品油-对端自动转换
        /// </summary>
        CEZS = 11,
        /// <summary>
        /// 铅蓄电池 -对端自动转换
        /// </summary>
        CPY = 12
    }

    /// <summary>
    /// Keys for one goods line's dictionary; query results fill only some of these keys.
    /// </summary>
    public enum SPXX
    {
        /// <summary>
        /// 商品名称（必填）项目名称
        /// </summary>
        SPMC,
        /// <summary>
        /// 商品编码22位 (终端计算商品编号)
        /// </summary>
        SPBH, 
        /// <summary>
        /// 商品税目
        /// </summary>
        SPSM,
        /// <summary>
        /// 规格型号
        /// </summary>
        GGXH, 
        /// <summary>
        /// 量度单位
        /// </summary>
        JLDW, 
        /// <summary>
        /// 单价（必填）
        /// </summary>
        DJ,
        /// <summary>
        /// 数量
        /// </summary>
        SL, 
        /// <summary>
        /// 金额（必填）
        /// </summary>
        JE, 
        /// <summary>
        /// 税率（必填）
        /// </summary>
        SLV, 
        /// <summary>
        /// 税额（必填）
        /// </summary>
        SE,
        /// <summary>
        /// 发票行性质（默认填0）
        /// </summary>
        FPHXZ, 
        /// <summary>
        /// 含税价标志（默认填0）
        /// </summary>
        HSJBZ,
        /// <summary>
        /// 备注
        /// </summary>
        BZ,
        /// <summary>
        /// 序号
        /// </summary>
        XH, 
        /// <summary>
        /// 行扣除金额SL 如果发生负数商品行折扣，必须传输扣除折扣金额的字段
        /// </summary>
        XTHASH, 
        /// <summary>
        /// 备用字段2
        /// </summary>
        BK2, 
        /// <summary>
        /// 备用字段3
        /// </summary>
        BK3, 
        /// <summary>
        /// 备用字段4
        /// </summary>
        BK4, 
        /// <summary>
        /// 备用字段5
        /// </summary>
        BK5, 
        /// <summary>
        /// 不含税单价
        /// </summary>
        BHSDJ,
        /// <summary>
        /// 分类编码
        /// </summary>
        FLBM,
        /// <summary>
        /// 享受优惠0不享受 1享受
        /// </summary>
        XSYH,
        /// <summary>
        /// 优惠说明
        /// </summary>
        YHSM,
        /// <summary>
        /// 0，不享受 1，享受
        /// </summary>
        LSLVBS,
        /// <summary>
        /// 扣除额（当前固定为0）
        /// </summary>
        KCE
    }

    public enum CheckPasswordResult
    {
        Error_Skpkl,
        Error_CertPassword,
        Error_Unknown,
        Error_Success
    }

    /// <summary>
    /// Signature used by Skpc.SkpcOperateFailed, which is raised just before a device error is
    /// thrown.
    /// </summary>
    public delegate void OperateEventHandler(object sender, OperateEventArgs e);

    public struct InvCodeNum
    {
        /// <summary>
        /// 发票类型代码
        /// </summary>
        public string InvTypeCode;
        /// <summary>
        /// 领取的发票号（每次领取一个发票号目前固定为1）
        /// </summary>
        public string InvNum;
    }
}
