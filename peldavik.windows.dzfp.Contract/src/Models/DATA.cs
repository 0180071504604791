using System.Collections.Generic;

namespace peldavik.windows.dzfp.Contract.Models
{
	/// <summary>
	/// ALLCOUNT is a string and need not equal the length of the list.
	/// </summary>
	public class DATA
	{
		/// <summary>
		/// 申请单数量
		/// </summary>
		public string ALLCOUNT { get; set; }
		/// <summary>
		/// 发票申请单
		/// </summary>
		public List<RedInvReqBill> RedInvReqBill { get; set; }
	}
}
