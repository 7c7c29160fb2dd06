/*
 * Drives the tenant's pay manager through scan-code, H5 link and JSAPI payments, status queries,
 * refunds and the till summary report. It checks both the returned results and the rows written to
 * tb_sto_pay_log in the tenant database. Each step resolves IPayManager through Pay, which makes
 * its own TestHost.InTenantAsync call. The channel's PayTrade marks a trade as paid on the gateway
 * side, so the query that follows sees it. The seeded POS numbers 0007, 0008 and 0009 are bound to
 * terminals T-POS7, T-POS8 and T-POS9, which is why order numbers embed them and logs and reports
 * name those terminals.
 */
using Autofac;
using BRIVELIN.Common.Base.Models.Dtos.Pay;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Exceptions;
using BRIVELIN.Payment.PayChannel;
using Xunit;

namespace BRIVELIN.Common.Base.Tests
{
    [Collection("host")]
    public class PayTests
    {
        /// <summary>
        /// The random parts keep order numbers distinct between runs, because Seed never deletes
        /// pay log or refund log rows.
        /// </summary>
        private static readonly Random Random = new();

        /// <summary>An order number carrying the POS number, as the tills make them.</summary>
        private static string OrderNo(string posNo) => $"{Random.Next(100000, 999999)}AB{Random.Next(10, 99)}{posNo}{Random.Next(1000, 9999)}";

        /// <summary>
        /// Hands the result out through a captured variable, since InTenantAsync takes a callback
        /// that returns a plain Task. The tenant database options are applied on every call.
        /// </summary>
        private static async Task<T> Pay<T>(Func<IPayManager, Task<T>> exec)
        {
            T result = default;
            await TestHost.InTenantAsync(async scope => result = await exec(scope.Resolve<IPayManager>()));
            return result;
        }

        /// <summary>
        /// Single throws when an order has no log row or more than one, so the retried-order test
        /// reads its two rows with a direct query instead.
        /// </summary>
        private static (int status, string terminal_code, string reason) PayLog(string orderNo) =>
            TestHost.Query<(int, string, string)>("backend_tenant", "SELECT status, terminal_code, reason FROM tb_sto_pay_log WHERE source_biz_no=@orderNo", new { orderNo }).Single();

        [Fact]
        public async Task GetThirdPartyNameByPayCode_tells_the_wallet_from_the_code()
        {
            // The first three codes are expected to map to three different wallet names. The
            // four-digit code and the empty string both give an empty name.
            var names = await Pay(m => Task.FromResult(new[] { "134567890123456789", "2845678901234567", "6212345678901234567", "9123", "" }.Select(m.GetThirdPartyNameByPayCode).ToArray()));
            Assert.Equal(new[] { "微信钱包", "支付宝钱包", "银联二维码", "", "" }, names);
        }

        [Fact]
        public async Task Scan_code_pay_uses_the_tills_terminal_stays_pending_until_paid_and_then_refuses_a_repeat()
        {
            var orderNo = OrderNo("0007");
            var input = new PayOrderAsyncInputDto { order_no = orderNo, pay_amount = 10.5m, pay_code = "134567890123456789", scene = "POS" };
            Assert.True((await Pay(m => m.ScanCodePayOrderAsync(1, input))).Success);
            // The log is at status 0 on terminal T-POS7. The input names no terminal, only the
            // order number built from 0007, and the seed binds POS 0007 to T-POS7.
            Assert.Equal((0, "T-POS7", null), PayLog(orderNo));

            // Before PayTrade the gateway still reports the trade as waiting. Afterwards the query
            // both reports success and moves the log to status 1.
            Assert.Equal("WAIT_BUYER_PAY", (await Pay(m => m.QueryPayAsync(1, orderNo))).Data.orderStatus);
            Assert.True(ChinaUMSPayChannel.PayTrade(orderNo));
            var paid = await Pay(m => m.QueryPayAsync(1, orderNo));
            Assert.True(paid.Data.isPaySuccess);
            Assert.Equal(1, PayLog(orderNo).status);

            // Paying an order that is already paid is expected to throw.
            var repeat = await Assert.ThrowsAsync<BRIVELINException>(() => Pay(m => m.ScanCodePayOrderAsync(1, input)));
            Assert.Equal("订单已支付", repeat.Message);
        }

        [Fact]
        public async Task Scan_code_pay_logs_the_gateways_refusal_and_needs_an_enabled_pay_setting()
        {
            var orderNo = OrderNo("0007");
            // The gateway refuses the empty pay code, so the result is not a success and the log
            // holds status 2 with the gateway's message as its reason.
            var failed = await Pay(m => m.ScanCodePayOrderAsync(1, new PayOrderAsyncInputDto { order_no = orderNo, pay_amount = 1, pay_code = "" }));
            Assert.False(failed.Success);
            Assert.Equal((2, "T-POS7", failed.Message), PayLog(orderNo));

            // The seed gives store 2 only a disabled pay setting (id 2, is_enabled 0), and the
            // call with 2 is expected to fail with the missing-setting message.
            var noSetting = await Assert.ThrowsAsync<BRIVELINException>(() => Pay(m => m.ScanCodePayOrderAsync(2, new PayOrderAsyncInputDto { order_no = OrderNo("0007"), pay_amount = 1, pay_code = "1" })));
            Assert.Equal("支付配置不存在", noSetting.Message);
        }

        [Fact]
        public async Task Refunds_that_succeeded_count_toward_the_paid_amount()
        {
            var orderNo = OrderNo("0007");
            // Pays 10 and marks it paid on the gateway. The query then moves the log to paid
            // before any refund is made.
            await Pay(m => m.ScanCodePayOrderAsync(1, new PayOrderAsyncInputDto { order_no = orderNo, pay_amount = 10, pay_code = "284567890123456789" }));
            ChinaUMSPayChannel.PayTrade(orderNo);
            await Pay(m => m.QueryPayAsync(1, orderNo));

            var first = await Pay(m => m.RefundPayAsync(1, new RefundOrderAsyncInputDto { order_no = orderNo, refund_amount = 6 }));
            Assert.True(first.Success);
            // first.Data is the refund's transaction id, and the refund log row for it is expected
            // at refund_status 3.
            Assert.Equal(3, TestHost.Query<int>("backend_tenant", "SELECT refund_status FROM tb_sto_pay_refund_log WHERE transaction_id=@id", new { id = first.Data }).Single());

            // The 6 already refunded plus 5 makes 11, which is over the 10 paid, so this refund is
            // refused.
            var over = await Assert.ThrowsAsync<BRIVELINException>(() => Pay(m => m.RefundPayAsync(1, new RefundOrderAsyncInputDto { order_no = orderNo, refund_amount = 5 })));
            Assert.Equal("超出订单支付金额，无法退款", over.Message);
            // 6 plus 4 is exactly 10, so it is allowed. This call also passes its own refund_no.
            Assert.True((await Pay(m => m.RefundPayAsync(1, new RefundOrderAsyncInputDto { order_no = orderNo, refund_no = "R-" + orderNo, refund_amount = 4 }))).Success);
        }

        [Fact]
        public async Task A_retried_payment_on_a_till_of_another_pay_app_is_queried_refunded_and_reported_through_that_app()
        {
            // Set one second back so the report window opens before this test's first trade.
            var start = DateTime.Now.AddSeconds(-1);
            var orderNo = OrderNo("0009");
            // POS 0009 is bound to T-POS9 under pay app 3 (merchant M003). The first attempt fails
            // on an empty code, and the retry under the same order number succeeds.
            Assert.False((await Pay(m => m.ScanCodePayOrderAsync(1, new PayOrderAsyncInputDto { order_no = orderNo, pay_amount = 5, pay_code = "" }))).Success);
            Assert.True((await Pay(m => m.ScanCodePayOrderAsync(1, new PayOrderAsyncInputDto { order_no = orderNo, pay_amount = 5, pay_code = "134567890123456789" }))).Success);
            ChinaUMSPayChannel.PayTrade(orderNo);

            Assert.True((await Pay(m => m.QueryPayAsync(1, orderNo))).Data.isPaySuccess);
            // Both attempts keep their own log rows in insert order: the refusal at 2, then the
            // paid retry at 1.
            Assert.Equal(new[] { 2, 1 }, TestHost.Query<int>("backend_tenant", "SELECT status FROM tb_sto_pay_log WHERE source_biz_no=@orderNo ORDER BY id", new { orderNo }));
            Assert.True((await Pay(m => m.RefundPayAsync(1, new RefundOrderAsyncInputDto { order_no = orderNo, refund_amount = 2 }))).Success);

            var report = (await Pay(m => m.QueryRealTimeSummaryReport(1, "0009", start, DateTime.Now.AddMinutes(1)))).Data;
            // The report names pay app 3's merchant and terminal, not app 1's, which shows it
            // follows the till's own binding.
            Assert.Equal(("M003", "T-POS9"), (report.mchntNo, report.termNo));
            var sale = report.items.Single(i => i.transType == "消费");
            // Only the paid retry counts: one sale, with 5 reported as 500, in hundredths.
            Assert.Equal((1, 500m), (sale.transQty, sale.transAmt));
        }

        [Fact]
        public async Task Real_time_summary_report_reads_every_page_of_the_tills_terminal()
        {
            var start = DateTime.Now.AddSeconds(-1);
            // Makes 21 sales from POS 0008, so a report that read only some of its pages would
            // show fewer than 21.
            var orders = Enumerable.Range(0, 21).Select(_ => OrderNo("0008")).ToList();
            foreach (var orderNo in orders)
            {
                await Pay(m => m.ScanCodePayOrderAsync(1, new PayOrderAsyncInputDto { order_no = orderNo, pay_amount = 2, pay_code = "134567890123456789" }));
                ChinaUMSPayChannel.PayTrade(orderNo);
            }
            // Only the first order is queried, which marks it paid so that it can be refunded.
            await Pay(m => m.QueryPayAsync(1, orders[0]));
            await Pay(m => m.RefundPayAsync(1, new RefundOrderAsyncInputDto { order_no = orders[0], refund_amount = 1.5m }));

            var report = (await Pay(m => m.QueryRealTimeSummaryReport(1, "0008", start, DateTime.Now.AddMinutes(1)))).Data;
            Assert.Equal(("M001", "T-POS8"), (report.mchntNo, report.termNo));
            var sale = report.items.Single(i => i.transType == "消费");
            var refund = report.items.Single(i => i.transType == "退货");
            // 21 × 2 = 42 gives 4200 in hundredths, and the refund of 1.5 appears as quantity -1
            // and amount -150.
            Assert.Equal((21, 4200m), (sale.transQty, sale.transAmt));
            Assert.Equal((-1, -150m), (refund.transQty, refund.transAmt));
        }

        [Fact]
        public async Task Alipay_H5_link_then_remote_query_by_order_and_by_pay_number()
        {
            var orderNo = "H5" + Guid.NewGuid().ToString("N");
            var url = await Pay(m => Task.FromResult(m.BuildAlipayPayH5Url(1, new BuildAlipayPayH5InputDto { order_no = orderNo, pay_amount = 3, return_url = "https://shop/done" })));
            // The link's merOrderId is the order number prefixed with S1, the source_no of pay
            // setting 1. The log row is written at status 0 before any payment.
            Assert.Contains("merOrderId=S1" + orderNo, url.Data);
            Assert.Equal(0, PayLog(orderNo).status);

            // Looks the trade up by order number here, and by the S1-prefixed pay number further
            // down.
            Assert.Equal("WAIT_BUYER_PAY", (await Pay(m => m.QueryRemotePayAsync(orderNo))).Data.status);
            ChinaUMSPayChannel.PayTrade("S1" + orderNo);
            var paid = await Pay(m => m.QueryRemotePayAsync(payOrderNo: "S1" + orderNo));
            Assert.True(paid.Data.isPaySuccess);
            // The result maps back to the caller's order number without the prefix, and the 3 paid
            // comes back as 300.
            Assert.Equal((orderNo, 300m, "H5"), (paid.Data.orderNo, paid.Data.totalAmount, paid.Data.externParam["instMid"]));
            Assert.Equal(1, PayLog(orderNo).status);

            // With neither number given, the call returns a failed result carrying this message
            // instead of throwing.
            Assert.Equal("订单号和支付单号不能同时为空", (await Pay(m => m.QueryRemotePayAsync())).Message);
        }

        [Fact]
        public async Task Remote_query_by_order_number_reads_the_latest_link_of_a_retried_order()
        {
            var orderNo = "H5" + Guid.NewGuid().ToString("N");
            // Building the link twice for one order gives the second pay number a _1 suffix, which
            // is the number PayTrade pays below.
            for (var i = 0; i < 2; i++)
            {
                await Pay(m => Task.FromResult(m.BuildAlipayPayH5Url(1, new BuildAlipayPayH5InputDto { order_no = orderNo, pay_amount = 3 })));
            }
            ChinaUMSPayChannel.PayTrade("S1" + orderNo + "_1");
            // Only the later link was paid, so success here shows that the query by order number
            // reads that link.
            Assert.True((await Pay(m => m.QueryRemotePayAsync(orderNo))).Data.isPaySuccess);
        }

        [Fact]
        public async Task WeChat_JSAPI_pay_then_shopping_receipt_for_the_paid_trade()
        {
            var orderNo = "JS" + Guid.NewGuid().ToString("N");
            var input = new WxJSAPIPayInputDto { order_no = orderNo, pay_amount = 8, app_id = "wx-mp", open_id = "open-9" };
            var js = (await Pay(m => m.WxJSAPIPayAsync(1, input))).Data;
            Assert.Equal("wx-mp", js.appId);
            Assert.StartsWith("prepay_id=", js.package);
            // The JSAPI payment is logged on T-H5, the store 1 terminal of pay app 1 that the seed
            // gives channel 0, not on a till terminal.
            Assert.Equal("T-H5", PayLog(orderNo).terminal_code);

            // Before payment the receipt upload finds no paid trade and throws with the not-found
            // message.
            var unpaid = await Assert.ThrowsAsync<BRIVELINException>(() => Pay(m => m.UploadWeChatCodeShoppingReceiptsAsync(TestHost.OrgId, orderNo)));
            Assert.Equal("订单不存在", unpaid.Message);
            ChinaUMSPayChannel.PayTrade("S1" + orderNo);
            Assert.True((await Pay(m => m.QueryRemotePayAsync(orderNo))).Data.isPaySuccess);
            // After the paid query the log holds the payer's open_id as thirdparty_buyer_id, and
            // the receipt upload then succeeds.
            Assert.Equal("open-9", TestHost.Query<string>("backend_tenant", "SELECT thirdparty_buyer_id FROM tb_sto_pay_log WHERE source_biz_no=@orderNo", new { orderNo }).Single());
            Assert.True((await Pay(m => m.UploadWeChatCodeShoppingReceiptsAsync(TestHost.OrgId, orderNo))).Success);

            // Without open_id the JSAPI request is refused with the message naming the empty sub
            // ids.
            var noOpenId = await Assert.ThrowsAsync<BRIVELINException>(() => Pay(m => m.WxJSAPIPayAsync(1, new WxJSAPIPayInputDto { order_no = "JS" + Guid.NewGuid().ToString("N"), pay_amount = 1, app_id = "wx-mp" })));
            Assert.Equal("subAppId或subOpenId为空", noOpenId.Message);
        }
    }
}
