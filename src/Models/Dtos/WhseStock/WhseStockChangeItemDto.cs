namespace BRIVELIN.Common.Base.Models.Dtos.WhseStock
{
    /// <summary>
    /// 仓库库存-传入参数对象
    /// </summary>
    public class WhseStockChangeItemDto
    {
        /// <summary >
        /// 仓库出库单-库存表主键
        /// </summary >
        public long id { get; set; }

        /// <summary >
        /// 仓库id
        /// </summary >
        public long whse_id { get; set; }

        /// <summary >
        /// 仓库区id
        /// </summary >
        public long area_id { get; set; }

        /// <summary >
        /// 库位id
        /// </summary >
        public long shelf_id { get; set; }

        /// <summary >
        /// 规格信息;格式:{"色号":"AB23","尺寸":"S"}
        /// </summary >
        public string specset { get; set; }

        /// <summary >
        /// [logic: pc_product表id]	产品Id
        /// </summary >
        public long product_id { get; set; }

        /// <summary >
        /// 变动数量
        /// </summary >
        public double change_num { get; set; }
    }
}
