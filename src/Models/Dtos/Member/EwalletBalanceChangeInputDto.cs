namespace BRIVELIN.Common.Base.Models.Dtos.Member
{
	/// <summary>
	/// Request to change a member's e-wallet balance; the biz_* fields link the change to the
	/// business document that caused it.
	/// </summary>
	public class EwalletBalanceChangeInputDto
	{
		/// <summary>
		/// 会员Id
		/// </summary>
		public long user_id { get; set; }

		/// <summary>
		/// 门店Id
		/// </summary>
		public long store_id { get; set; }

		/// <summary>
		/// 业务单号
		/// </summary>
		public string biz_no { get; set; }

		/// <summary>
		/// 业务Id
		/// </summary>
		public long biz_id { get; set; }

		/// <summary>
		/// 业务类型
		/// </summary>
		public int biz_type { get; set; }

		/// <summary>
		/// 交易来源
		/// </summary>
		public int trade_source { get; set; }

		/// <summary>
		/// 交易流水号
		/// </summary>
		public string trade_no { get; set; }

		/// <summary>
		/// 交易类型
		/// </summary>
		public int trade_type { get; set; }

		/// <summary>
		/// 交易金额
		/// </summary>
		public decimal pay_amount { get; set; }

		/// <summary>
		/// 备注
		/// </summary>
		public string remarks { get; set; }
	}
}
