/*
 * Entity mapped to u_org_job_log, linking an org_id to a sys_job_id with a content text and an
 * optional execute status.
 */
using BRIVELIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.OperateLog
{
    /// <summary>
    /// 租户系统任务日志
    /// </summary>
    [Serializable]
    [Table("u_org_job_log")]
    public class OrgJobLog :EntityBase
    {

        public Guid org_id { get; set; }

        public long sys_job_id { get; set; }

        public DateTime created_date { get; set; }

        /// <summary>
        /// StringLength(int.MaxValue) lifts the length limit, and the empty default keeps content
        /// non-null on new instances.
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(int.MaxValue)]
        public string content { get; set; } = "";

        public int? execute_status { get; set; }

    }
}
