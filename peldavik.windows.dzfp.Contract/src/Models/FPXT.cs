/*
 * Shape of a reply whose root OUTPUT object holds a status code, a message and a list of
 * RedInvReqBill entries. CODE is a string, so success is matched as the text "00", which is not
 * the same as "0".
 */
using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models
{
    public class FPXT
    {
        public OutPut OUTPUT { get; set; }
    }
    public class OutPut
    {
        /// <summary>
        /// 返回编码（00成功；-1异常；-2参数错误；40002未登录）
        /// </summary>
        public string CODE { get; set; }
        /// <summary>
        /// 提示信息
        /// </summary>
        public string MESS { get; set; }
		/// <summary>
		/// 发票申请单
		/// </summary>
		public List<RedInvReqBill> DATA { get; set; }
    }
}
