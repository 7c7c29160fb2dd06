using BRIVELIN.Common.Base.Models.Dtos.WechatMP;
using BRIVELIN.Core.Domain;
using System.Threading.Tasks;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 外接平台管理操作类
    /// </summary>
    public interface IThirdPartManager
    {

        /// <summary>
        /// 发送微信模板消息
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        Task<CallResult> SendWxTemplateMsgAsync(string accessToken, SendTemplateMsgAsyncInputDto inputDto);
    }
}
