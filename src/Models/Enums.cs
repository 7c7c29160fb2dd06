using System.ComponentModel;

namespace BRIVELIN.Common.Base.Models
{
    /// <summary>
    /// 站点域名：Description为AppSettings下的配置键
    /// </summary>
    public enum EnumDomain
    {
        [Description("ServiceGateWayDomain")]
        ServiceGateWayDomain
    }

    /// <summary>
    /// 门店支付账单状态
    /// </summary>
    public enum EnumStorePayLogStatus
    {
        支付中 = 0,
        支付成功 = 1,
        支付失败 = 2
    }

    /// <summary>
    /// 门店支付退款账单状态
    /// </summary>
    public enum EnumStorePayRefundLogStatus
    {
        退款中 = 2,
        退款成功 = 3,
        退款失败 = 4
    }

    /// <summary>
    /// 支付方式
    /// </summary>
    public enum EnumPayMethod
    {
        会员储值卡
    }

    /// <summary>
    /// 支付终端渠道
    /// </summary>
    public enum EnumPayTerminalChannel
    {
        H5与JSAPI
    }

    /// <summary>
    /// 业务消息类型
    /// </summary>
    public enum EnumSysBizMsgType
    {
    }

    /// <summary>
    /// 业务消息数据类型
    /// </summary>
    public enum EnumSysBizMsgDataType
    {
    }

    /// <summary>
    /// 操作日志来源业务类型
    /// </summary>
    public enum EnumOperateLogSourceBizType
    {
    }

    /// <summary>
    /// 操作日志模块类型
    /// </summary>
    public enum EnumOperateLogModuleType
    {
    }

    /// <summary>
    /// 仓库库存变动来源业务类型
    /// </summary>
    public enum EnumWhseStockChangeSourceBizType
    {
    }
}
