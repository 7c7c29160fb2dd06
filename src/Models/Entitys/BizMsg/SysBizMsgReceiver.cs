using BRIVELIN.Common.Base.Models.Entitys;
using BRIVELIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.BizMsg
{
	/// <summary> 业务消息-接收者表</summary>
	[Serializable]
	[Table("erp_sys_biz_msg_receiver")]
	public class SysBizMsgReceiver : EntityBase
	{
		/// <summary>
		/// 业务消息[logic:erp_sys_biz_msg.id]
		/// </summary>
		public long biz_msg_id { get; set; }

		/// <summary>
		/// 消息接收者[logic:u_user.id]
		/// </summary>
		public long user_id { get; set; }

		/// <summary>
		/// 已读时间;NULL即未读
		/// </summary>
		public DateTime? read_time { get; set; }
	}
}
