/*
 * Entity mapped by its Table attribute to tb_user_funds_flow; each property maps to a column of
 * the same name, and the class inherits from EntityBase.
 */
using BRIVELIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.Member
{
    /// <summary>
    /// C端用户资金记录
    /// </summary>
    [Serializable]
    [Table("tb_user_funds_flow")]
    public class UserFundsFlow : EntityBase
    {

        public long user_id { get; set; }

        /// <summary>
        /// amount and balance are decimal here, whereas StorePayLog keeps its amounts as int.
        /// </summary>
        public decimal amount { get; set; }

        /// <summary>
        /// trade_type, biz_type, pay_method and trade_source are plain int codes with no enum type,
        /// so nothing in this class limits their values.
        /// </summary>
        public int trade_type { get; set; }

        public decimal balance { get; set; }

        public int biz_type { get; set; }

        public long biz_id { get; set; }

        public string serial_no { get; set; }

        public string trade_no { get; set; }

        public string order_no { get; set; }

        public int pay_method { get; set; }

        public bool is_freeze { get; set; }

        public bool is_enable { get; set; }

        public int trade_source { get; set; }

        public DateTime created_date { get; set; }

        public long store_id { get; set; }

    }
}
