/*
 * Carries a real-time transaction summary for one merchant and terminal, with one item per
 * transaction type giving its count and total amount.
 */
using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	public class QueryRealTimeSummaryReportOutputDto
	{
		public List<QueryRealTimeSummaryReportItemDto> items { get; set; }

		public string mchntNo { get; set; }

		public string termNo { get; set; }
	}

	public class QueryRealTimeSummaryReportItemDto
	{
		/// <summary>
		/// 交易类型
		/// </summary>
		public string transType { get; set; }

		/// <summary>
		/// 交易笔数
		/// </summary>
		public int transQty { get; set; }

		/// <summary>
		/// 交易金额
		/// </summary>
		public decimal transAmt { get; set; }
	}
}
