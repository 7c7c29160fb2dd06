/*
 * Wraps a payload together with its tenant id in a TenantCapMsgDto<T>.
 */
using System;

namespace BRIVELIN.Common.Base.Models.Dtos.Cap
{
	/// <summary>
	/// 消息传递:租户Cap工厂类
	/// </summary>
	public static class TenantCapMsgFactory
	{
		public static TenantCapMsgDto<T> Create<T>(Guid org_id, T data)
		{
			return new TenantCapMsgDto<T>() { org_id = org_id, data = data };
		}
	}
}
