namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	/// <summary> 支付设置 </summary>
	public class PaySettingDto
	{
		/// <summary >
		/// 应用编号 
		/// </summary >
		public string app_id { get; set; }

		/// <summary >
		/// 应用密钥
		/// </summary >
		public string app_key { get; set; }

		/// <summary >
		/// 商户代码
		/// </summary >
		public string merchant_code { get; set; }

		/// <summary >
		/// 终端代码
		/// </summary >
		public string terminal_code { get; set; }

		/// <summary >
		/// 来源编号
		/// </summary >
		public string source_no { get; set; }
	}
}
