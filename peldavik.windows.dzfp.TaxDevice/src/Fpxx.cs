using System;
using System.Collections.Generic;
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.TaxDevice
{
    /// <summary>
    /// Invoice record shared by every tax device; device-specific results are mapped into it, and
    /// an adapter may fill only a subset, such as code, number, cipher text, remark, machine
    /// number, check code and issue date.
    /// </summary>
    public class Fpxx
    {
        /// <summary>
        /// 发票代码
        /// </summary>

        public string FPDM { get; set; }
        /// <summary>
        /// 发票号码
        /// </summary>

        public string FPHM { get; set; }
        /// <summary>
        /// 发票类型（增值税专用发票，增值税普通发票，机动车销售统一发票）
        /// </summary>

        public FPLX Fplx { get; set; }
        /// <summary>
        /// 备注
        /// </summary>

        public string BZ { get; set; }
        /// <summary>
        /// 复核人
        /// </summary>

        public string FHR { get; set; }
        /// <summary>
        /// 购货方地址、电话
        /// </summary>

        public string GFDZDH { get; set; }
        /// <summary>
        /// 购货方名称
        /// </summary>

        public string GFMC { get; set; }
        /// <summary>
        /// 购货方识别号
        /// </summary>
        public string GFSH { get; set; }
        /// <summary>
        /// 购货方银行账号
        /// </summary>
        public string GFYHZH { get; set; }
        /// <summary>
        /// 金额
        /// </summary>

        public double JE { get; set; }
        /// <summary>
        /// 税额
        /// </summary>

        public double SE { get; set; }
        /// <summary>
        /// 开票人
        /// </summary>

        public string KPR { get; set; }
        /// <summary>
        /// 收款人
        /// </summary>

        public string SKR { get; set; }
        /// <summary>
        /// 销方地址、电话
        /// </summary>

        public string XFDZDH { get; set; }
        /// <summary>
        /// 销方名称
        /// </summary>

        public string XFMC { get; set; }
        /// <summary>
        /// 销方识别号
        /// </summary>

        public string XFSH { get; set; }
        /// <summary>
        /// 销方银行账号
        /// </summary>

        public string XFYHZH { get; set; }
        /// <summary>
        /// 红字发票代码
        /// </summary>

        public string BLUEFPDM { get; set; }
        /// <summary>
        /// 红字发票号码
        /// </summary>

        public string BLUEFPHM { get; set; }
        /// <summary>
        /// 发票明文
        /// </summary>

        public string FPMW { get; set; }
        /// <summary>
        /// 校验码
        /// </summary>
        public string JYM { get; set; }

        /// <summary>
        /// 开票日期，在设置发票日期之后，客户端将使用此日期作为开票日期
        /// </summary>
        public DateTime KPRQ { get; set; }
        /// <summary>
        /// 机器编号
        /// </summary>

        public string JQBH { get; set; }
        /// <summary>
        /// 明细项目
        /// </summary>

        public List<item> MXXX { get; set; }
        /// <summary>
         /// 销方地址
         /// </summary>

        public string XFDZ { get; set; }
        /// <summary>
        /// 销方电话
        /// </summary>

        public string XFDH { get; set; }
        /// <summary>
        /// 销方银行
        /// </summary>

        public string XFYH { get; set; }
        /// <summary>
        /// 销方账号
        /// </summary>
        public string XFZH { get; set; }

        #region 机动车发票
        /// <summary>
        /// 车辆类型
        /// </summary>

        public string CLLX { get; set; }
        /// <summary>
        /// 厂牌型号
        /// </summary>
        public string CPXH { get; set; }
        /// <summary>
        /// 主要商品名称
        /// </summary>
        public string ZYSPMC { get; set; }
        /// <summary>
        /// 产地
        /// </summary>

        public string CD { get; set; }
        /// <summary>
        /// 车辆识别代码
        /// </summary>
        public string CLSBDH { get; set; }
        /// <summary>
        /// 发动机号码
        /// </summary>
        public string FDJHM { get; set; }
        /// <summary>
        /// 完税凭证编号
        /// </summary>
        public string JKZMSH { get; set; }
        /// <summary>
        /// 手机打票号码
        /// </summary>
        public string SJDH { get; set; }
        /// <summary>
        /// 限乘人数
        /// </summary>
        public string XCRS { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string DW { get; set; }
        /// <summary>
        /// 合格证书
        /// </summary>
        public string HGZH { get; set; }

        #endregion

        #region 二手车发票
        /// <summary>
        /// 备注
        /// </summary>
        public string ESC_BZ { get; set; }
        /// <summary>
        /// 开票人
        /// </summary>
        public string ESC_KPR { get; set; }
        /// <summary>
        /// 购买方代码
        /// </summary>
        public string ESC_GFDM { get; set; }
        /// <summary>
        /// 购买方地址
        /// </summary>
        public string ESC_GFDZ { get; set; }
        /// <summary>
        /// 购买方电话
        /// </summary>
        public string ESC_GFDH { get; set; }
        /// <summary>
        /// 销售方名称
        /// </summary>
        public string ESC_XFMC { get; set; }
        /// <summary>
        /// 销售方代码
        /// </summary>
        public string ESC_XFDM { get; set; }
        /// <summary>
        /// 销售方地址
        /// </summary>
        public string ESC_XFDZ { get; set; }
        /// <summary>
        /// 销售方电话
        /// </summary>
        public string ESC_XFDH { get; set; }
        /// <summary>
        /// 合格证
        /// </summary>
        public string ESC_CPZH { get; set; }
        /// <summary>
        /// 登记证
        /// </summary>
        public string ESC_DJZH { get; set; }
        /// <summary>
        /// 车辆类型
        /// </summary>
        public string ESC_CLLX { get; set; }
        /// <summary>
        /// 产地（进口机动车填写）
        /// </summary>
        public string ESC_CJH { get; set; }
        /// <summary>
        /// 厂牌型号
        /// </summary>
        public string ESC_CPXH { get; set; }
        /// <summary>
        /// 成功（进口机动车填写）
        /// </summary>
        public string ESC_CGSMC { get; set; }
        /// <summary>
        /// 机动车交易市场名称
        /// </summary>
        public string ESC_JYMC { get; set; }
        /// <summary>
        /// 机动车交易市场统一社会信用代码
        /// </summary>
        public string ESC_JYSH { get; set; }
        /// <summary>
        /// 机动车交易市场地址
        /// </summary>
        public string ESC_JYDZ { get; set; }
        /// <summary>
        /// 机动车交易市场银行账号
        /// </summary>
        public string ESC_JYYHZH { get; set; }
        /// <summary>
        /// 机动车交易市场电话号码
        /// </summary>
        public string ESC_JYDH { get; set; }
        /// <summary>
        /// 售出方名称
        /// </summary>
        public string ESC_SCMC { get; set; }
        /// <summary>
        /// 售出方统一社会信用代码（身份证）
        /// </summary>
        public string ESC_SCSH { get; set; }
        /// <summary>
        /// 售出方地址
        /// </summary>
        public string ESC_SCDZ { get; set; }
        /// <summary>
        /// 售出方银行账号
        /// </summary>
        public string ESC_SCYHZH { get; set; }
        /// <summary>
        /// 售出方电话号码
        /// </summary>
        public string ESC_SCDH { get; set; }
        /// <summary>
        /// 提取码
        /// </summary>
        public string TQM { get; set; }

        /// <summary>
        /// 是否存在专票生成的ofd的pdf版式文件，有的话直接使用，没有再组织线打印
        /// </summary>
        public bool IsHasofd { get; set; }

        #endregion
    }
    /// <summary>
    /// 当前发票代码和发票号码
    /// </summary>
    public struct CurrentFPDMHM
    {
        /// <summary>
        /// Backing field for InvTypeCode; the setter decides the stored width, so read it through
        /// the property.
        /// </summary>
        private string _fpdm;

        /// <summary>
        /// 发票代码
        /// </summary>
        public string InvTypeCode
        {
            get { return _fpdm; }
            // Short codes are zero-padded to 10 characters, 11 or 12 to 12, longer ones kept as
            // is; for example "12345" is stored as "0000012345" and "12345678901" as
            // "012345678901".
            set
            {
                // Null or empty is stored unchanged, so callers must still check for both after
                // assignment.
                if (!string.IsNullOrEmpty(value))
                {
                    // A value of exactly 10 or 12 characters passes through PadLeft without
                    // change.
                    if (value.Length <= 10)
                        _fpdm = value.PadLeft(10, '0');
                    else if (value.Length <= 12)
                        _fpdm = value.PadLeft(12, '0');
                    else
                        _fpdm = value;
                }
                else
                    _fpdm = value;
            }
        }

        private string _fphm;

        /// <summary>
        /// 发票号码
        /// </summary>
        public string InvNum
        {
            // Returns the padded form, never the raw value that was assigned.
            get { return _fphm; }
            set
            {
                // Invoice numbers are left-padded to at least 8 characters, so "123" becomes
                // "00000123"; longer values are kept whole, and null or empty is kept unchanged.
                if (!string.IsNullOrEmpty(value))
                    _fphm = value.PadLeft(8, '0');
                else
                    _fphm = value;
            }
        }

        /// <summary>
        /// 发票票种
        /// </summary>
        public string EndNum { get; set; }
    }

    /// <summary>
    /// 发票购领信息
    /// </summary>
    public class InvVolumeApp
    {
        /// <summary>
        /// Same padding rule as CurrentFPDMHM.InvTypeCode, also applied during JSON deserialization
        /// because Newtonsoft.Json assigns through the setter.
        /// </summary>
        private string _fpdm;


        /// <summary>
        /// 发票代码或索引
        /// </summary>
        [Newtonsoft.Json.JsonProperty("typeCode")]
        public string FPDM
        {
            get { return _fpdm; }
            set
            {
                // Null or empty passes through, so a missing "typeCode" remains null.
                if (!string.IsNullOrEmpty(value))
                {
                    // Up to 10 characters pads to 10, 11 or 12 pads to 12, longer is left alone.
                    if (value.Length <= 10)
                        _fpdm = value.PadLeft(10, '0');
                    else if (value.Length <= 12)
                        _fpdm = value.PadLeft(12, '0');
                    else
                        _fpdm = value;
                }
                else
                    _fpdm = value;
            }
        }

        private string _fphm;

        /// <summary>
        /// 发票起始号
        /// </summary>
        [Newtonsoft.Json.JsonProperty("startNo")]
        public string FPHMStart
        {
            get { return _fphm; }
            set
            {
                // Start number is padded to 8 digits, so "1" becomes "00000001" and ranges compare
                // as equal-width strings.
                if (!string.IsNullOrEmpty(value))
                    _fphm = value.PadLeft(8, '0');
                else
                    _fphm = value;
            }
        }
        private string _fphmend;
        /// <summary>
        /// 发票结束号
        /// </summary>
        [Newtonsoft.Json.JsonProperty("endNo")]
        public string FPHMEnd
        {
            get
            { return _fphmend; }
            set
            {
                // End number uses the same 8-digit padding as the start, so both ends of a range
                // share one format.
                if (!string.IsNullOrEmpty(value))
                    _fphmend = value.PadLeft(8, '0');
                else
                    _fphmend = value;
            }
        }

        /// <summary>
        /// 剩余发票份数
        /// </summary>
        [Newtonsoft.Json.JsonProperty("remain")]
        public int RemainNums { get; set; }

        /// <summary>
        /// 领购日期
        /// </summary>
        [Newtonsoft.Json.JsonProperty("purchaseDate")]
        public DateTime PurchaseDate { get; set; }

        /// <summary>
        /// 领购天数
        /// </summary>
        [Newtonsoft.Json.JsonProperty("invNum")]
        public int PurchaseNums { get; set; }

        /// <summary>
        /// 发票金额上限
        /// </summary>
        [Newtonsoft.Json.JsonProperty("invLimit")]
        public double InvLimit { get; set; }

        /// <summary>
        /// 发票类型
        /// </summary>
        [Newtonsoft.Json.JsonProperty("invType")]
        public string FPLX { get; set; }

        /// <summary>
        /// 发票购领时间
        /// </summary>
        [Newtonsoft.Json.JsonProperty("saledDate")]
        public string SaledDate { get; set; }

        /// <summary>
        /// 票种包状态（0-正式发行，1-即将过期，2-已经过期）
        /// </summary>
        [Newtonsoft.Json.JsonProperty("status")]
        public char Status { get; set; }
    }

    /// <summary>
    /// 空白发票信息
    /// </summary>
    public struct InvSimpleDetail
    {
        /// <summary>
        /// 票种代码
        /// </summary>
        public string TypeCode { get; set; }

        /// <summary>
        /// 发票号码
        /// </summary>
        public uint InvNo { get; set; }

        /// <summary>
        /// 票种索引
        /// </summary>
        public string Index { get; set; }

        /// <summary>
        /// 离线时间
        /// </summary>
        public DateTime OffTime { get; set; }
    }

    /// <summary>
    /// 离线发票总计信息
    /// </summary>
    public struct OfflineInvAmount
    {
        /// <summary>
        /// 离线张票总张数
        /// </summary>
        public double InvTotalAmount { get; set; }

        /// <summary>
        /// 离线蓝字发票金额
        /// </summary>
        public double InvAmount { get; set; }
    }

    /// <summary>
    /// 税务机关单位信息
    /// </summary>
    public class SwjgInfo
    {
        /// <summary>
        /// 税务机关名称
        /// </summary>
        public string SwjgName { get; set; }

        /// <summary>
        /// 税务机关代码
        /// </summary>
        public string SwjgDm { get; set; }
    }

}
