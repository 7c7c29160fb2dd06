/*
 * Holds a payment status query result. isPaySuccess and isPayPending compare orderStatus exactly
 * and case-sensitively, so a null status yields false for both.
 */
using System;

namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	/// <summary>
	/// 支付结果查询输出对象
	/// </summary>
	public class QueryPayAsyncOutputDto
	{

        public bool isPaySuccess => "TRADE_SUCCESS".Equals(orderStatus);

        public bool isPayPending => "WAIT_BUYER_PAY".Equals(orderStatus);

        public string orderStatus { get; set; }

        public string queryResCode { get; set; }

        public string merchantOrderId { get; set; }

        public string orderId { get; set; }
    }
}
