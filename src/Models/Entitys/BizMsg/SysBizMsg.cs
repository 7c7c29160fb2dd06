using BRIVELIN.Common.Base.Models.Entitys;
using BRIVELIN.Core.Entity;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.BizMsg
{
	/// <summary>业务消息</summary>
	[Serializable]
	[Table("erp_sys_biz_msg")]
	public class SysBizMsg : EntityBase
	{
		/// <summary>
		/// 发送方用户ID[logic:u_user.id]
		/// </summary>
		public long user_id { get; set; }

		/// <summary>
		/// 消息标题
		/// </summary>
		public string title { get; set; }

		/// <summary>
		/// 明文内容(也是节选内容，用于小程序卡片消息节选数据)
		/// </summary>
		public string content { get; set; }

		/// <summary>
		/// 入库时间
		/// </summary>
		public DateTime create_time { get; set; }

		/// <summary>
		/// 是否已读(默认否)
		/// </summary>
		public bool is_read { get; set; }

		/// <summary>
		/// 数据列表
		/// </summary>
		[NotMapped]
		public List<SysBizMsgData> datas { get; set; }

		/// <summary>
		/// 接收者
		/// </summary>
		[NotMapped]
		public List<SysBizMsgReceiver> receivers { get; set; }
	}
}
