using BRIVELIN.Core.Dependency;
using System;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 微信公众号管理操作类
    /// Contract for sending template notices through the messaging official account. By default a
    /// repeat send is suppressed; deduplicationOfSecond defaults to 600 seconds, so a matching
    /// notice within ten minutes is meant to be skipped. The return value reports whether the push
    /// succeeded.
    /// </summary>
    public interface IWXMPManager : IDependency
    {

        /// <summary>
        /// 推送公众号业务变更模板通知
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="msgCate"></param>
        /// <param name="openId"></param>
        /// <param name="title"></param>
        /// <param name="content"></param>
        /// <param name="url"></param>
        /// <param name="mpAppId"></param>
        /// <param name="mpPath"></param>
        /// <param name="isDeduplication">是否开启不限时间防重</param>
        /// <param name="deduplicationOfSecond"></param>
        /// <returns></returns>
        public bool PushBizChangeTemplateMsg(Guid orgId, string msgCate, string openId, string title, string content, string url = null, string mpAppId = null, string mpPath = null, bool isDeduplication = true, int deduplicationOfSecond = 600);
    }
}
