namespace BRIVELIN.Common.Base.Models.Dtos.WhseStock
{

	/// <summary >
	/// 仓库出库单-库存表[变动内容]对象
	/// </summary >
	public class WhseStockChangeContentItemDto
	{ 

		/// <summary >
		/// 仓库库存子表id
		/// </summary >
		public long stock_id { get; set; }

		/// <summary>
		/// 变动数量(正数代表增加，负数代表减少)
		/// </summary>
		public int change_num { get; set; }

		/// <summary>
		/// 变动后的数量
		/// </summary>
		public int after_num { get; set; }
	}
}
