/*
 * Entity for tb_whse_stock_change_log. WhseStockManager writes one row per source business number,
 * with change_content holding a JSON array of stock_id, change_num and after_num items.
 */
using BRIVELIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.WhseStock
{
    /// <summary>
    /// 仓库库存变更日志
    /// </summary>
    [Table("tb_whse_stock_change_log")]
    public class WhseStockChangeLog : EntityBase
    {
        public long store_id { get; set; }

        public string source_biz_no { get; set; }

        public EnumWhseStockChangeSourceBizType source_biz_type { get; set; }

        /// <summary>
        /// WhseStockManager sets source_biz_name to the ToString name of source_biz_type.
        /// </summary>
        public string source_biz_name { get; set; }

        public string change_content { get; set; }
        /// <summary>
        /// 是否物理值改变
        /// </summary>
        public bool is_changed { get; set; }

        public DateTime create_time { get; set; }

        public string remark { get; set; }

    }
}
