/*
 * Entity mapped to tb_user_trade_record. It shares user_id, order_no, serial_no, amount and the
 * int code fields with UserFundsFlow, and adds flow_id and content.
 */
using BRIVELIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.Member
{
    /// <summary>
    /// C端用户交易记录表（流水汇总表）
    /// </summary>
    [Serializable]
    [Table("tb_user_trade_record")]
    public class UserTradeRecord : EntityBase
    {
        public long user_id { get; set; }

        public long flow_id { get; set; }

        public string order_no { get; set; }

        public string serial_no { get; set; }

        public decimal amount { get; set; }

        public int trade_type { get; set; }

        public int biz_type { get; set; }

        public int pay_method { get; set; }

        /// <summary>
        /// content is free text with no length attribute.
        /// </summary>
        public string content { get; set; }

        public DateTime created_date { get; set; }
    }
}
