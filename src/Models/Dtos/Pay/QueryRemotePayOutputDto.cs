/*
 * Holds a remote payment query result; isPaySuccess is true only when errCode is SUCCESS and
 * status is TRADE_SUCCESS, both matched case-sensitively.
 */
using System;
using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Models.Dtos.Pay
{
	/// <summary>
	/// 支付结果查询输出对象
	/// </summary>
	public class QueryRemotePayOutputDto
	{
		public bool isPaySuccess => "SUCCESS".Equals(errCode) && "TRADE_SUCCESS".Equals(status);

		public string errCode { get; set; }

		public string errMsg { get; set; }

		public string status { get; set; }

		public decimal totalAmount { get; set; }

		public Dictionary<string, string> externParam { get; set; }

		public string orderNo { get; set; }
	}
}
