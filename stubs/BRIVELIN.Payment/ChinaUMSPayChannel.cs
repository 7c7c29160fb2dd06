// Stand-in for the outside payment gateway (see README.md). It keeps the trades it was sent in this
// process, by merchant order id, and answers from them; only the app that opened a trade finds it.
// It answers unpaid: a trade is paid only when PayTrade is called, which nothing but a test does.
// Bad input gets an error code, never an exception. No key or signature of the real gateway is used.
using BRIVELIN.Payment.Models.ChinaUMSPay;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BRIVELIN.Payment.PayChannel
{
    public class ChinaUMSPayChannel : IPayChannel
    {
        private class Trade
        {
            public string AppId, MerchantOrderId, MerchantCode, TerminalCode, InstMid, WalletName, SubOpenId;
            public int Amount;
            public DateTime CreateTime;
            public bool Paid;
            public string OrderId = NewId(), ThirdPartyOrderId, BuyerId, BuyerName;
            public List<(string RequestId, string OrderId, int Amount, DateTime Time)> Refunds = new();
        }

        private static readonly Dictionary<string, Trade> Trades = new();

        private string _appId, _appKey;

        private static string NewId() => Guid.NewGuid().ToString("N");

        public void InitApp(string appId, string appKey)
        {
            _appId = appId;
            _appKey = appKey;
        }

        /// <summary>
        /// The buyer pays the trade. Only a test calls this; false for an unknown trade.
        /// </summary>
        public static bool PayTrade(string merchantOrderId)
        {
            lock (Trades)
            {
                if (!Trades.TryGetValue(merchantOrderId, out var trade)) return false;
                trade.Paid = true;
                trade.ThirdPartyOrderId = "T" + NewId();
                trade.BuyerId = trade.SubOpenId ?? "B" + NewId().Substring(0, 16);
                trade.BuyerName = "buyer-" + trade.BuyerId.Substring(trade.BuyerId.Length - 4);
                return true;
            }
        }

        private Trade Find(string merchantOrderId)
        {
            lock (Trades)
            {
                return merchantOrderId != null && Trades.TryGetValue(merchantOrderId, out var trade) && trade.AppId == _appId ? trade : null;
            }
        }

        private bool Open(Trade trade)
        {
            lock (Trades)
            {
                if (string.IsNullOrEmpty(trade.MerchantOrderId) || trade.Amount <= 0) return false;
                if (Trades.TryGetValue(trade.MerchantOrderId, out var old) && old.Paid) return false;
                trade.AppId = _appId;
                trade.CreateTime = DateTime.Now;
                Trades[trade.MerchantOrderId] = trade;
                return true;
            }
        }

        public Task<SubmitPayOutputDto> SubmitPayAsync(SubmitPayInputDto input)
        {
            if (string.IsNullOrEmpty(input.payCode))
            {
                return Task.FromResult(new SubmitPayOutputDto { errCode = "PARAM_ERROR", errInfo = "付款码为空" });
            }
            var trade = new Trade
            {
                MerchantOrderId = input.merchantOrderId,
                MerchantCode = input.merchantCode,
                TerminalCode = input.terminalCode,
                Amount = input.transactionAmount,
                WalletName = input.payCode.StartsWith("1") ? "微信钱包" : input.payCode.StartsWith("62") ? "银联二维码" : "支付宝钱包"
            };
            if (!Open(trade))
            {
                return Task.FromResult(new SubmitPayOutputDto { errCode = "PARAM_ERROR", errInfo = "订单号或金额无效，或订单已支付" });
            }
            return Task.FromResult(new SubmitPayOutputDto { errCode = "PG", errInfo = "等待用户付款", orderId = trade.OrderId });
        }

        public Task<QueryPayOutputDto> QueryPayAsync(QueryPayInputDto input)
        {
            var trade = Find(input.merchantOrderId);
            if (trade == null)
            {
                return Task.FromResult(new QueryPayOutputDto { errCode = "NO_ORDER", errInfo = "订单不存在" });
            }
            return Task.FromResult(new QueryPayOutputDto
            {
                errCode = "00",
                queryResCode = "0",
                orderStatus = trade.Paid ? "TRADE_SUCCESS" : "WAIT_BUYER_PAY",
                merchantOrderId = trade.MerchantOrderId,
                orderId = trade.OrderId,
                thirdPartyName = trade.WalletName,
                thirdPartyOrderId = trade.ThirdPartyOrderId,
                thirdPartyBuyerId = trade.BuyerId,
                thirdPartyPayInformation = trade.Paid ? $"{trade.WalletName}:{trade.Amount}" : null
            });
        }

        public Task<RefundPayOutputDto> RefundPayAsync(RefundPayInputDto input)
        {
            var trade = Find(input.merchantOrderId);
            lock (Trades)
            {
                if (trade == null || !trade.Paid)
                {
                    return Task.FromResult(new RefundPayOutputDto { errCode = "NO_ORDER", errInfo = "订单不存在或未支付" });
                }
                if (input.transactionAmount <= 0 || trade.Refunds.Sum(r => r.Amount) + input.transactionAmount > trade.Amount)
                {
                    return Task.FromResult(new RefundPayOutputDto { errCode = "REFUND_AMOUNT_ERROR", errInfo = "退款金额超出可退金额" });
                }
                var refund = (input.refundRequestId, NewId(), input.transactionAmount, DateTime.Now);
                trade.Refunds.Add(refund);
                return Task.FromResult(new RefundPayOutputDto { errCode = "00", orderId = refund.Item2 });
            }
        }

        public Task<QueryRealTimeReportOutputDto> QueryRealTimeReportAsync(QueryRealTimeReportInputDto input)
        {
            const string format = "yyyy-MM-dd HH:mm:ss";
            if (!int.TryParse(input.pageIdx, out var pageIdx) || !int.TryParse(input.pageSize, out var pageSize) || pageIdx < 0 || pageSize <= 0
                || !DateTime.TryParseExact(input.transBeginTime, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var begin)
                || !DateTime.TryParseExact(input.transEndTime, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
            {
                return Task.FromResult(new QueryRealTimeReportOutputDto { respCode = "PARAM_ERROR", respDesc = "分页或时间参数无效" });
            }
            List<QueryRealTimeReportPageItemDto> rows;
            lock (Trades)
            {
                rows = Trades.Values
                    .Where(t => t.Paid && t.MerchantCode == input.mchntNo && (string.IsNullOrEmpty(input.termNo) || t.TerminalCode == input.termNo))
                    .SelectMany(t => t.Refunds.Select(r => (type: "退货", amount: -r.Amount, time: r.Time)).Append((type: "消费", amount: t.Amount, time: t.CreateTime)))
                    .Where(r => r.time >= begin && r.time <= end.AddSeconds(1))
                    .OrderBy(r => r.time)
                    .Select(r => new QueryRealTimeReportPageItemDto { transType = r.type, realTransAmt = r.amount })
                    .ToList();
            }
            return Task.FromResult(new QueryRealTimeReportOutputDto
            {
                respCode = "00",
                queryResult = rows.Skip(pageIdx * pageSize).Take(pageSize).ToList(),
                finalPage = (pageIdx + 1) * pageSize >= rows.Count ? "y" : "n"
            });
        }

        public string BuildAlipayPayH5Url(BuildH5PayUrlInputDto input)
        {
            var trade = new Trade { MerchantOrderId = input.merOrderId, MerchantCode = input.mid, TerminalCode = input.tid, Amount = input.totalAmount, InstMid = input.instMid, WalletName = "支付宝钱包" };
            if (!Open(trade))
            {
                return string.Empty;
            }
            return $"payment-gateway-stand-in://alipay/h5?merOrderId={Uri.EscapeDataString(input.merOrderId)}&totalAmount={input.totalAmount}&returnUrl={Uri.EscapeDataString(input.returnUrl ?? "")}";
        }

        public Task<SubmitWxPublicAccountPayOutputDto> SubmitWxPublicAccountPayAsync(SubmitWxPublicAccountPayInputDto input)
        {
            if (string.IsNullOrEmpty(input.subOpenId) || string.IsNullOrEmpty(input.subAppId))
            {
                return Task.FromResult(new SubmitWxPublicAccountPayOutputDto { errCode = "PARAM_ERROR", errMsg = "subAppId或subOpenId为空" });
            }
            var trade = new Trade { MerchantOrderId = input.merOrderId, MerchantCode = input.mid, TerminalCode = input.tid, Amount = input.totalAmount, InstMid = input.instMid, WalletName = "微信钱包", SubOpenId = input.subOpenId };
            if (!Open(trade))
            {
                return Task.FromResult(new SubmitWxPublicAccountPayOutputDto { errCode = "PARAM_ERROR", errMsg = "订单号或金额无效，或订单已支付" });
            }
            var request = new WxJsPayRequest
            {
                appId = input.subAppId,
                timeStamp = DateTimeOffset.Now.ToUnixTimeSeconds().ToString(),
                nonceStr = NewId(),
                package = "prepay_id=" + trade.OrderId,
                signType = "SHA256"
            };
            var signText = $"{request.appId}|{request.timeStamp}|{request.nonceStr}|{request.package}|{_appKey}";
            request.paySign = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signText)));
            return Task.FromResult(new SubmitWxPublicAccountPayOutputDto { errCode = "SUCCESS", jsPayRequest = request });
        }

        public Task<QueryRemotePayStatusOutputDto> QueryRemotePayStatusAsync(QueryRemotePayStatusInputDto input)
        {
            var trade = Find(input.merOrderId);
            if (trade == null || trade.InstMid != input.instMid)
            {
                return Task.FromResult(new QueryRemotePayStatusOutputDto { errCode = "NO_ORDER", errMsg = "订单不存在" });
            }
            return Task.FromResult(new QueryRemotePayStatusOutputDto
            {
                errCode = "SUCCESS",
                status = trade.Paid ? "TRADE_SUCCESS" : "WAIT_BUYER_PAY",
                totalAmount = trade.Amount,
                targetOrderId = trade.ThirdPartyOrderId,
                billFundsDesc = trade.Paid ? $"{trade.WalletName}:{trade.Amount}" : null,
                buyerId = trade.BuyerId,
                subBuyerId = trade.Paid ? trade.SubOpenId : null,
                buyerUsername = trade.BuyerName
            });
        }

        public Task<UploadShoppingReceiptsOutputDto> UploadShoppingReceiptsAsync(UploadShoppingReceiptsInputDto input)
        {
            Trade trade;
            lock (Trades)
            {
                trade = Trades.Values.FirstOrDefault(t => t.Paid && t.ThirdPartyOrderId != null && t.ThirdPartyOrderId == input.transaction_id);
            }
            if (trade == null || trade.BuyerId != input.openid || trade.MerchantCode != input.transaction_mchid)
            {
                return Task.FromResult(new UploadShoppingReceiptsOutputDto { respCode = "400", respDesc = "交易不存在或与付款人不符" });
            }
            return Task.FromResult(new UploadShoppingReceiptsOutputDto { respCode = "200", respDesc = "OK" });
        }
    }
}
