/*
 * Holds two entities for a store's payment records. StorePayLog, in tb_sto_pay_log, holds a
 * payment with its merchant, terminal and third-party details. StorePayRefundLog, in
 * tb_sto_pay_refund_log, holds refund records. Both keep amounts as int and their status as int
 * codes listed in their comments.
 */
using BRIVELIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.Pay
{
    /// <summary>
    /// 门店支付账单
    /// </summary>
    [Serializable]
    [Table("tb_sto_pay_log")]
    public class StorePayLog : EntityBase
    {
        public long store_id { get; set; }

        /// <summary>
        /// Most string columns default to empty, so new rows are written with empty text rather
        /// than null; pay_code and pay_biz_no have no default and may be null.
        /// </summary>
        public string merchant_code { get; set; } = "";

        public string terminal_code { get; set; } = "";

        /// <summary>
        /// The amount is an int, so only whole numbers can be stored.
        /// </summary>
        public int pay_amount { get; set; }

        public string pay_code { get; set; }

        public string pay_biz_no { get; set; }

        public string source_biz_no { get; set; } = "";

        public string source_biz_remark { get; set; } = "";

        public string extern_param { get; set; } = "";

        public string transaction_id { get; set; } = "";

        public string third_party_name { get; set; } = "";

        public string thirdparty_order_id { get; set; } = "";

        public string thirdparty_pay_info { get; set; } = "";

        public string thirdparty_buyer_id { get; set; } = "";

        public string thirdparty_buyer_name { get; set; } = "";
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; }
        /// <summary>
        /// 支付状态：0代支付 1已支付 2支付失败 3支付超时 4用户取消
        /// </summary>
        public int status { get; set; }
        /// <summary>
        /// 支付时间
        /// </summary>
        public DateTime? update_time { get; set; }
        /// <summary>
        /// 失败原因
        /// </summary>
        public string reason { get; set; }

    }


    /// <summary>
    /// 门店支付退款账单
    /// </summary>
    [Serializable]
    [Table("tb_sto_pay_refund_log")]
    public class StorePayRefundLog : EntityBase
    {
        public long store_id { get; set; }
        /// <summary>
        /// pay_log_id is a long with no foreign-key attribute in this class.
        /// </summary>
        public long pay_log_id { get; set; }

        /// <summary>
        /// StringLength(50) caps serial_number at 50 characters; refund_remark below has the same
        /// cap, while reason has none.
        /// </summary>
        [StringLength(50)]
        public string serial_number { get; set; } = "";

        /// <summary>
        /// 退款金额
        /// </summary>
        public int refund_amount { get; set; }

        /// <summary>
        /// 第三方订单ID，退款接口需要填写
        /// </summary>
        public string transaction_id { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; }
        /// <summary>
        /// 状态修改时间
        /// </summary>
        public DateTime? update_time { get; set; }
        /// <summary>
        /// 支付状态：2申请退款 3退款成功 4退款失败
        /// </summary>
        public int refund_status { get; set; }
        /// <summary>
        /// 备注，如退款成功、退款失败
        /// </summary>
        public string reason { get; set; }

        [StringLength(50)]
        public string refund_remark { get; set; } = "";
    }
}
