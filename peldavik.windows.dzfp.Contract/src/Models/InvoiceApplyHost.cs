using Newtonsoft.Json;
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>  
    /// InvoiceApplyHOST 开票请求参数头部
    /// </summary> 
    public class InvoiceApplyHost
    {
        /// <summary>
        /// 版本
        /// </summary>
        [JsonProperty("BMB_BBH")]
        public string BMB_BBH;

        /// <summary>
        /// 备注
        /// </summary>
        [JsonProperty("BZ")]
        public string BZ;

        /// <summary>
        /// 复核人
        /// </summary>
        [JsonProperty("FHR")]
        public string FHR;

        /// <summary>
        /// 发票请求 唯一流水号
        /// </summary>
        [JsonProperty("FPQQLSH")]
        public string FPQQLSH;

        /// <summary>
        /// 购买方电话
        /// </summary>
        [JsonProperty("GMF_DZDH")]
        public string GMF_DZDH;

        /// <summary>
        /// 购买方单位简称
        /// </summary>
        [JsonProperty("GMF_MC")]
        public string GMF_MC;

        /// <summary>
        /// 购买方税号
        /// </summary>
        [JsonProperty("GMF_NSRSBH")]
        public string GMF_NSRSBH;

        /// <summary>
        /// 购买方银行账号
        /// </summary>
        [JsonProperty("GMF_YHZH")]
        public string GMF_YHZH;


        /// <summary>
        /// 价税合计金额 
        /// </summary>
        [JsonProperty("HJJE")]
        public string HJJE;

        /// <summary>
        /// 合计税额
        /// </summary>
        [JsonProperty("HJSE")]
        public string HJSE;

        /// <summary>
        /// 开票类型（正票/红票）
        /// </summary>
        [JsonProperty("KPLX")]
        public string KPLX;

        /// <summary>
        /// 开票人(必填)
        /// </summary>
        [JsonProperty("KPR")]
        public string KPR;

        /// <summary>
        /// 收款人
        /// </summary>
        [JsonProperty("SKR")]
        public string SKR;

        /// <summary>
        /// 销售方电话
        /// </summary>
        [JsonProperty("XSF_DZDH")]
        public string XSF_DZDH;

        /// <summary>
        /// 销售方单位简称
        /// </summary>
        [JsonProperty("XSF_MC")]
        public string XSF_MC;

        /// <summary>
        /// 销售方税号
        /// </summary>
        [JsonProperty("XSF_NSRSBH")]
        public string XSF_NSRSBH;

        /// <summary>
        /// 销售方银行账号
        /// </summary>
        [JsonProperty("XSF_YHZH")]
        public string XSF_YHZH;

        /// <summary>
        /// 原发票代码 
        /// </summary>
        [JsonProperty("YFP_DM")]
        public string YFP_DM;

        /// <summary>
        /// 原发票号码
        /// </summary>
        [JsonProperty("YFP_HM")]
        public string YFP_HM;

        /// <summary>
        /// 价税合计 (必填)
        /// </summary>
        [JsonProperty("JSHJ")]
        public string JSHJ;

        /// <summary>
        /// 开票商品信息
        /// </summary>
        public List<InvoiceApplySub> InvoiceApplySubs;
    }

    /// <summary>  
    /// InvoiceApplySub 开票请求参数发票行信息部分
    /// </summary> 
    public class InvoiceApplySub
    {
        /// <summary>
        /// 计量单位
        /// </summary>
        [JsonProperty("DW")]
        public string DW;

        /// <summary>
        /// 发票行性质
        /// </summary>
        [JsonProperty("FPHXZ")]
        public string FPHXZ;

        /// <summary>
        /// 规格型号
        /// </summary>
        [JsonProperty("GGXH")]
        public string GGXH;

        /// <summary>
        /// 扣除额
        /// </summary>
        [JsonProperty("KCE")]
        public string KCE;

        /// <summary>
        /// 零税率标识
        /// </summary>
        [JsonProperty("LSLBS")]
        public string LSLBS;

        /// <summary>
        /// 税额
        /// </summary>
        [JsonProperty("SE")]
        public string SE;

        /// <summary>
        /// 税率 (必填)
        /// </summary>
        [JsonProperty("SL")]
        public string SL;

        /// <summary>
        /// 商品编码
        /// </summary>
        [JsonProperty("SPBM")]
        public string SPBM;

        /// <summary>
        /// 项目单价(必填)
        /// </summary>
        [JsonProperty("XMDJ")]
        public string XMDJ;

        /// <summary>
        /// 项目金额 (必填)
        /// </summary>
        [JsonProperty("XMJE")]
        public string XMJE;

        /// <summary>
        /// 项目名称 (必填)
        /// </summary>
        [JsonProperty("XMMC")]
        public string XMMC;

        /// <summary>
        /// 项目数量 (必填)
        /// </summary>
        [JsonProperty("XMSL")]
        public string XMSL;

        /// <summary>
        /// 优惠政策标识
        /// </summary>
        [JsonProperty("YHZCBS")]
        public string YHZCBS;

        /// <summary>
        /// 自行编码
        /// </summary>
        [JsonProperty("ZXBM")]
        public string ZXBM;

        /// <summary>
        /// 增值税特殊管理
        /// </summary>
        [JsonProperty("ZZSTSGL")]
        public string ZZSTSGL;
    }
}
