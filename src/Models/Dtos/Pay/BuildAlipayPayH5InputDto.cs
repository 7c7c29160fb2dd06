using System.Collections.Generic;
namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	/// <summary>
	/// 构造支付宝支付H5参数输入对象
	/// </summary>
	public class BuildAlipayPayH5InputDto
	{

		/// <summary>
		/// 商家订单号
		/// </summary>
		public string order_no { get; set; }

		/// <summary>
		/// 支付金额
		/// </summary>
		public decimal pay_amount { get; set; }

		/// <summary>
		/// 支付备注(长度禁止超过128个字符)
		/// </summary>
		public string remark { get; set; }

		/// <summary>
		/// 回调通知URL
		/// </summary>
		public string notify_url { get; set; }

		/// <summary>
		/// 完成支付跳转URL
		/// </summary>
		public string return_url { get; set; }

		/// <summary>
		/// 扩展属性
		/// </summary>
		public Dictionary<string, string> extend_attributes { get; set; }
	}
}
