// Stand-in for the outside payment gateway's client library (see README.md): the request and
// reply shapes that PayManager sets and reads.
namespace BRIVELIN.Payment.Models
{
    /// <summary>Reply of the till calls: errCode "00" is success.</summary>
    public abstract class TransOutputBase
    {
        public string errCode { get; set; }
        public string errInfo { get; set; }
        public bool IsResultSuccess => errCode == "00";
    }
}

namespace BRIVELIN.Payment.Models.ChinaUMSPay
{
    public class SubmitPayInputDto
    {
        public string merchantCode { get; set; }
        public string terminalCode { get; set; }
        public int transactionAmount { get; set; }
        public string merchantOrderId { get; set; }
        public string merchantRemark { get; set; }
        public string payCode { get; set; }
        public string srcReserved { get; set; }
        public string orderDesc { get; set; }
        public string ip { get; set; }
        public string invocationMode { get; set; }
    }

    public class SubmitPayOutputDto : TransOutputBase
    {
        public string orderId { get; set; }
        public string thirdPartyName { get; set; }
        public string thirdPartyOrderId { get; set; }
        public string thirdPartyPayInformation { get; set; }
        public string thirdPartyBuyerUserName { get; set; }
        public string thirdPartyBuyerId { get; set; }
    }

    public class QueryPayInputDto
    {
        public string merchantCode { get; set; }
        public string terminalCode { get; set; }
        public string merchantOrderId { get; set; }
        public string originalOrderId { get; set; }
    }

    public class QueryPayOutputDto : TransOutputBase
    {
        public string orderStatus { get; set; }
        public string queryResCode { get; set; }
        public string merchantOrderId { get; set; }
        public string orderId { get; set; }
        public string thirdPartyName { get; set; }
        public string thirdPartyOrderId { get; set; }
        public string thirdPartyPayInformation { get; set; }
        public string thirdPartyBuyerId { get; set; }
    }

    public class RefundPayInputDto
    {
        public string merchantCode { get; set; }
        public string terminalCode { get; set; }
        public int transactionAmount { get; set; }
        public string merchantOrderId { get; set; }
        public string merchantRemark { get; set; }
        public string refundRequestId { get; set; }
        public string originalOrderId { get; set; }
        public string refundDesc { get; set; }
    }

    public class RefundPayOutputDto : TransOutputBase
    {
        public string orderId { get; set; }
    }

    public class QueryRealTimeReportInputDto
    {
        public string belongBranch { get; set; }
        public string mchntNo { get; set; }
        public string termNo { get; set; }
        public string queryType { get; set; }
        public string pageIdx { get; set; }
        public string pageSize { get; set; }
        public string transBeginTime { get; set; }
        public string transEndTime { get; set; }
    }

    public class QueryRealTimeReportOutputDto
    {
        public string respCode { get; set; }
        public string respDesc { get; set; }
        public string finalPage { get; set; }
        public List<QueryRealTimeReportPageItemDto> queryResult { get; set; }
        public bool IsResultSuccess => respCode == "00";
    }

    public class QueryRealTimeReportPageItemDto
    {
        public string transType { get; set; }
        public decimal realTransAmt { get; set; }
    }

    public class BuildH5PayUrlInputDto
    {
        public string msgId { get; set; }
        public string merOrderId { get; set; }
        public string orderDesc { get; set; }
        public int totalAmount { get; set; }
        public string notifyUrl { get; set; }
        public string returnUrl { get; set; }
        public string mid { get; set; }
        public string tid { get; set; }
        public string instMid { get; set; } = "H5";
    }

    public class SubmitWxPublicAccountPayInputDto
    {
        public string msgId { get; set; }
        public string merOrderId { get; set; }
        public string orderDesc { get; set; }
        public int totalAmount { get; set; }
        public string notifyUrl { get; set; }
        public string returnUrl { get; set; }
        public string mid { get; set; }
        public string tid { get; set; }
        public string subAppId { get; set; }
        public string subOpenId { get; set; }
        public string instMid { get; set; } = "JSAPI";
    }

    public class SubmitWxPublicAccountPayOutputDto
    {
        public string errCode { get; set; }
        public string errMsg { get; set; }
        public WxJsPayRequest jsPayRequest { get; set; }
    }

    public class WxJsPayRequest
    {
        public string appId { get; set; }
        public string timeStamp { get; set; }
        public string nonceStr { get; set; }
        public string package { get; set; }
        public string signType { get; set; }
        public string paySign { get; set; }
    }

    public class QueryRemotePayStatusInputDto
    {
        public string msgId { get; set; }
        public string mid { get; set; }
        public string tid { get; set; }
        public string srcReserve { get; set; }
        public string merOrderId { get; set; }
        public string instMid { get; set; }
    }

    public class QueryRemotePayStatusOutputDto
    {
        public string errCode { get; set; }
        public string errMsg { get; set; }
        public string status { get; set; }
        public decimal totalAmount { get; set; }
        public string targetOrderId { get; set; }
        public string billFundsDesc { get; set; }
        public string buyerUsername { get; set; }
        public string buyerId { get; set; }
        public string subBuyerId { get; set; }
    }

    public class UploadShoppingReceiptsInputDto
    {
        public string openid { get; set; }
        public string transaction_id { get; set; }
        public string transaction_mchid { get; set; }
        public UploadShoppingReceiptsJumpInfo jump_info { get; set; }
    }

    public class UploadShoppingReceiptsJumpInfo
    {
        public string merchant_appid { get; set; }
        public string merchant_path { get; set; }
    }

    public class UploadShoppingReceiptsOutputDto
    {
        public string respCode { get; set; }
        public string respDesc { get; set; }
    }
}
