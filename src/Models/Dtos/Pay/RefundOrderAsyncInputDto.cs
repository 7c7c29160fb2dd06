namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	/// <summary>
	/// Refund request against a merchant order; refund_no must differ on each refund so that
	/// partial refunds are not treated as repeats.
	/// </summary>
	public class RefundOrderAsyncInputDto
	{
		/// <summary>
		/// 商家订单号
		/// </summary>
		public string order_no { get; set; }

		/// <summary>
		/// 退款单号(每次退款保证不同)
		/// </summary>
		public string refund_no { get; set; }

		/// <summary>
		/// 退款金额
		/// </summary>
		public decimal refund_amount { get; set; }

		/// <summary>
		/// 退款备注
		/// </summary>
		public string refund_remark { get; set; }
	}
}
