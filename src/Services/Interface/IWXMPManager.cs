using System;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 微信公众号管理操作类
    /// </summary>
    public interface IWXMPManager
    {
        /// <summary>
        /// 推送业务变更模板消息
        /// </summary>
        /// <param name="title"></param>
        /// <param name="content"></param>
        public bool PushBizChangeTemplateMsg(Guid orgId, string msgCate, string openId, string title, string content, string url, string mpAppId, string mpPath, bool isDeduplication, int deduplicationOfSecond);
    }
}
