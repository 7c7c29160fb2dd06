namespace BRIVELIN.Common.Base.Models.Dtos.WhseStock
{
    /// <summary>
    /// 仓库库存子表传入参数对象
    /// </summary>
    public class WhseStockDto : WhseStockChangeItemDto
    {
        /// <summary >
        /// 数量
        /// </summary >
        public double count { get; set; }
    }
}
