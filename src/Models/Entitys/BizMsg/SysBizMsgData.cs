using BRIVELIN.Common.Base.Models.Entitys;
using BRIVELIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace BRIVELIN.Common.Base.Models.Entitys.BizMsg
{
	/// <summary>业务消息-数据集</summary>
	[Serializable]
	[Table("erp_sys_biz_msg_data")]
	public class SysBizMsgData : EntityBase
	{
		/// <summary>
		/// 业务消息[logic:erp_sys_biz_msg.id]
		/// </summary>
		public long biz_msg_id { get; set; }

		/// <summary>
		/// 数据类型
		/// </summary>
		public EnumSysBizMsgDataType data_type { get; set; }

		/// <summary>
		/// 数据内容
		/// </summary>
		public string data_content { get; set; }

		/// <summary>
		/// 入库时间
		/// </summary>
		public DateTime create_time { get; set; }

		/// <summary>
		/// 排序索引
		/// </summary>
		public int order_index { get; set; }
	}
}
