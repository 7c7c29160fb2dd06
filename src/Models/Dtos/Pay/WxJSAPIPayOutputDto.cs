namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	/// <summary>
	/// Values the page passes to the WeChat JSAPI payment call; timeStamp is a string holding
	/// seconds.
	/// </summary>
	public class WxJSAPIPayOutputDto
	{ 
		/// <summary>
		/// 支付签名时间戳(秒级别)
		/// </summary>
		public string timeStamp { get; set; }

		/// <summary>
		/// JSAPI参数
		/// </summary>
		public string package { get; set; }

		/// <summary>
		/// 签名值
		/// </summary>
		public string paySign { get; set; }

		/// <summary>
		/// 应用Id
		/// </summary>
		public string appId { get; set; }

		/// <summary>
		/// 签名类型
		/// </summary>
		public string signType { get; set; }

		/// <summary>
		/// 随机字符串
		/// </summary>
		public string nonceStr { get; set; }
	}
}
