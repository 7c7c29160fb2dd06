using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	/// <summary>
	/// Input for a payment collected with the customer's payment code; is_wait_pay_result tells the
	/// caller whether to wait for the final result.
	/// </summary>
	public class PayOrderAsyncInputDto
	{
		/// <summary>
		/// 用户付款码
		/// </summary>
		public string pay_code { get; set; }

		/// <summary>
		/// 支付金额
		/// </summary>
		public decimal pay_amount { get; set; }

		/// <summary>
		/// 商家订单号
		/// </summary>
		public string order_no { get; set; }

		/// <summary>
		/// 收银备注(长度禁止超过128个字符)
		/// </summary>
		public string remark { get; set; }

		/// <summary>
		/// 场景
		/// </summary>
		public string scene { get; set; }

		/// <summary>
		/// IP
		/// </summary>
		public string ip { get; set; }

		/// <summary>
		/// 扩展属性
		/// </summary>
		public Dictionary<string, object> extend_attributes { get; set; }

		/// <summary>
		/// 是否等待付款结果
		/// </summary>
		public bool is_wait_pay_result { get; set; }
	}
}
