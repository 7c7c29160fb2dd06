using BRIVELIN.Common.Base.Models;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 后端系统发送消息管理类
    /// </summary>
    public interface ISysBizMsgManager
    {
        /// <summary>
        /// 发送业务消息
        /// </summary>
        /// <param name="type"></param>
        /// <param name="bizId"></param>
        /// <param name="content"></param>
        void SendSysBizMsg(EnumSysBizMsgType type, long bizId, string content);
    }
}
