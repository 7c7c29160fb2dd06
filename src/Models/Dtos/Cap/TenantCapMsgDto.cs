using System;

namespace BRIVELIN.Common.Base.Models.Dtos.Cap
{
	/// <summary>
	/// 消息传递:租户Cap消息对象
	/// </summary>
	public class TenantCapMsgDto
	{
		/// <summary>
		/// Tenant whose context the receiver must switch to before handling the message.
		/// </summary>
		public Guid org_id { get; set; }
	}

	/// <summary>
	/// 消息传递:租户Cap消息对象
	/// </summary>
	public class TenantCapMsgDto<T> : TenantCapMsgDto
	{
		public T data { get; set; }
	}
}
