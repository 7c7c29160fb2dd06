using System.ComponentModel.DataAnnotations;
using System.ComponentModel.Design;

namespace BRIVELIN.Common.Base.Models.Dtos.WechatMP
{
	/// <summary>
	/// Input for sending a template message to one user; data and miniprogram are untyped objects
	/// and are passed on as given.
	/// </summary>
	public class SendTemplateMsgAsyncInputDto
	{
		/// <summary>
		/// 用户openid
		/// </summary>
		public string openId { get; set; }

		/// <summary>
		/// 模板Id
		/// </summary>
		public string templateId { get; set; }

		/// <summary>
		/// 模板参数
		/// </summary>
		public object data { get; set; }

		/// <summary>
		/// 跳转URL
		/// </summary>
		public string url { get; set; }

		/// <summary>
		/// 跳转小程序
		/// </summary>
		public object miniprogram { get; set; }
	}
}
