// Stand-in for the outside payment gateway's client library (see README.md): PayManager talks to
// this interface; ChinaUMSPayChannel answers from trades kept in this process.
using BRIVELIN.Payment.Models.ChinaUMSPay;

namespace BRIVELIN.Payment
{
    public interface IPayChannel
    {
        void InitApp(string appId, string appKey);

        Task<SubmitPayOutputDto> SubmitPayAsync(SubmitPayInputDto input);

        Task<QueryPayOutputDto> QueryPayAsync(QueryPayInputDto input);

        Task<RefundPayOutputDto> RefundPayAsync(RefundPayInputDto input);

        Task<QueryRealTimeReportOutputDto> QueryRealTimeReportAsync(QueryRealTimeReportInputDto input);

        string BuildAlipayPayH5Url(BuildH5PayUrlInputDto input);

        Task<SubmitWxPublicAccountPayOutputDto> SubmitWxPublicAccountPayAsync(SubmitWxPublicAccountPayInputDto input);
    }
}
