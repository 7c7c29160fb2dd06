using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	/// <summary>
	/// Input for building WeChat JSAPI payment parameters; app_id and open_id identify the official
	/// account and the payer.
	/// </summary>
	public class WxJSAPIPayInputDto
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
		/// 公众号应用Id
		/// </summary>
		public string app_id { get; set; }
		
		/// <summary>
		/// 微信openId
		/// </summary>
		public string open_id { get; set; }

		/// <summary>
		/// 支付备注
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
