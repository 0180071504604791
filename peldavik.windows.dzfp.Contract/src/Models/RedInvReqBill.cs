using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models
{
	/// <summary>
	/// Red invoice request form with its goods lines (GoodsMx). Every value, including amounts,
	/// rates and tax, is a string, so callers must convert before any arithmetic and decide how to
	/// treat empty or malformed text. With no JsonProperty attributes, the JSON keys equal the
	/// property names, so renaming a property changes the wire format. RedInvReqBillMx stays null
	/// when the source sends no lines, so callers must check it before iterating.
	/// </summary>
	public class RedInvReqBill
	{
        // 以下为发票申请单信息
		/// <summary>
		/// 申请单号
		/// </summary>
		public string ReqBillNo { get; set; }
		/// <summary>
		/// 红字信息表单编号
		/// </summary>
		public string ResBillNo { get; set; }
        /// <summary>
        /// 申请单状态代码
        /// </summary>
        public string StatusDM { get; set; }
        /// <summary>
        /// 申请单状态名称
        /// </summary>
        public string StatusMC { get; set; }
        /// <summary>
        /// 申请单类别
        /// </summary>
        public string BillType { get; set; }
        /// <summary>
        /// 发票类型
        /// </summary>
        public string TypeCode { get; set; }
        /// <summary>
        /// 发票号码
        /// </summary>
        public string InvNo { get; set; }
        /// <summary>
        /// 负数发票性质
        /// </summary>
        public string Szlb { get; set; }
        /// <summary>
        /// 是否多税率
        /// </summary>
        public string IsMutiRate { get; set; }
        /// <summary>
        /// 申请时间
        /// </summary>
        public string Date { get; set; }
		/// <summary>
		/// 购方单位名称
		/// </summary>
		public string BuyerName { get; set; }
		/// <summary>
		/// 购方税号
		/// </summary>
		public string BuyTaxCode { get; set; }
		/// <summary>
		/// 销方单位名称
		/// </summary>
		public string SellerName { get; set; }
		/// <summary>
		/// 销方税号
		/// </summary>
		public string SellTaxCode { get; set; }
        /// <summary>
        /// 金额
        /// </summary>
        public string Amount { get; set; }
        /// <summary>
        /// 税率
        /// </summary>
        public string TaxRate { get; set; }
        /// <summary>
        /// 税额
        /// </summary>
        public string Tax { get; set; }
		/// <summary>
		/// 备注
		/// </summary>
		public string ReqMemo { get; set; }
        /// <summary>
        /// 商品编码版本号
        /// </summary>
        public string SPBMBBH { get; set; }
        /// <summary>
        /// 税率标志
        /// </summary>
        public string SLBZ { get; set; }
        /// <summary>
        /// 一地代开
        /// </summary>
        public string YDDK { get; set; }
        /// <summary>
        /// 是否为代開邊貿
        /// </summary>
        public string DKBDBS { get; set; }
		/// <summary>
		/// 发票申请单明细
		/// </summary>
		public List<GoodsMx> RedInvReqBillMx { get; set; }
    }
    /// <summary>
    /// 商品明细
    /// </summary>
    public class GoodsMx
    {
        /// <summary>
        /// 货物劳务名称
        /// </summary>
        public string GoodsName { get; set; }
        /// <summary>
        /// 计量单位
        /// </summary>
        public string GoodsUnit { get; set; }
        /// <summary>
        /// 单价
        /// </summary>
        public string GoodsPrice { get; set; }
        /// <summary>
        /// 税率
        /// </summary>
        public string GoodsTaxRate { get; set; }
        /// <summary>
        /// 规格型号
        /// </summary>
        public string GoodsGgxh { get; set; }
        /// <summary>
        /// 数量
        /// </summary>
        public string GoodsNum { get; set; }
        /// <summary>
        /// 金额
        /// </summary>
        public string GoodsJE { get; set; }
        /// <summary>
        /// 税额
        /// </summary>
        public string GoodsSE { get; set; }
        /// <summary>
        /// 含税标志
        /// </summary>
        public string HS_BZ { get; set; }
        /// <summary>
        /// 商品编码
        /// </summary>
        public string SPBM { get; set; }
        /// <summary>
        /// 企业商品编码
        /// </summary>
        public string QYSPBM { get; set; }
        /// <summary>
        /// 使用优惠政策标志
        /// </summary>
        public string SYYHZCBZ { get; set; }
        /// <summary>
        /// 优惠政策
        /// </summary>
        public string YHZC { get; set; }
        /// <summary>
        /// 零税率标识
        /// </summary>
        public string LSLBZ { get; set; }
    };
}
