using BRIVELIN.Common.Base.Models.Dtos.Pay;
using BRIVELIN.Core.Domain;
using System;
using System.Threading.Tasks;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 门店支付管理
    /// </summary>
    public interface IPayManager
    {
        string GetThirdPartyNameByPayCode(string pay_code);

        /// <summary>
        /// This returns a CallResult with no Data, unlike the query members, which return typed
        /// results.
        /// </summary>
        Task<CallResult> ScanCodePayOrderAsync(long storeId, PayOrderAsyncInputDto inputDto);

        Task<CallResult<QueryPayAsyncOutputDto>> QueryPayAsync(long store_id, string order_no);

        Task<CallResult<string>> RefundPayAsync(long store_id, RefundOrderAsyncInputDto inputDto);

        Task<CallResult<QueryRealTimeSummaryReportOutputDto>> QueryRealTimeSummaryReport(long store_id, string pos_no, DateTime start_time, DateTime end_time);

        /// <summary>
        /// Apart from GetThirdPartyNameByPayCode, this is the only synchronous member here.
        /// </summary>
        CallResult<string> BuildAlipayPayH5Url(long storeId, BuildAlipayPayH5InputDto inputDto);

        Task<CallResult<WxJSAPIPayOutputDto>> WxJSAPIPayAsync(long storeId, WxJSAPIPayInputDto inputDto);

        /// <summary>
        /// Both parameters default to empty, so a caller may pass either order number alone.
        /// </summary>
        Task<CallResult<QueryRemotePayOutputDto>> QueryRemotePayAsync(string orderNo = "", string payOrderNo = "");

        Task<CallResult> UploadWeChatCodeShoppingReceiptsAsync(Guid orgId, string orderNo);
    }
}
