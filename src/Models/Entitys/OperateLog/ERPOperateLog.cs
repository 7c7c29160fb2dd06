/*
 * Entity for rows of erp_operate_log describing one ERP request: its URL, caller IP, employee and
 * store, request and response bodies, and completion state.
 */
using BRIVELIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.OperateLog
{
    /// <summary>
    /// ERP操作日志
    /// </summary>
    [Serializable]
    [Table("erp_operate_log")]
    public class ERPOperateLog : EntityBase
    {

        public string action_url { get; set; }

        public string source_biz_name { get; set; }

        public string source_biz_no { get; set; }

        /// <summary>
        /// This is nullable, so a log may carry no source business type, while module_type below is
        /// required.
        /// </summary>
        public EnumOperateLogSourceBizType? source_biz_type { get; set; }

        public string source_ip { get; set; }

        public long store_id { get; set; }

        public long emp_id { get; set; }

        public string emp_name { get; set; }

        public EnumOperateLogModuleType module_type { get; set; }

        /// <summary>
        /// A new instance starts as incomplete, with create_time set to local DateTime.Now at
        /// construction; complete_time and update_time stay null until assigned.
        /// </summary>
        public bool is_complete { get; set; } = false;

        public DateTime? complete_time { get; set; }

        public DateTime create_time { get; set; } = DateTime.Now;
        /// <summary>
        /// 请求内容
        /// </summary>
        public string request_content { get; set; }
        /// <summary>
        /// 返回内容
        /// </summary>
        public string response_content { get; set; }
        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime? update_time { get; set; }

    }
}
