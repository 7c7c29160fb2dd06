namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 订单管理
    /// </summary>
    public interface IOrderManager
    {
        /// <summary>
        /// Program stores this value as the source business number of an ERP operate log.
        /// </summary>
        string GetFlowSerialNo();
    }
}
