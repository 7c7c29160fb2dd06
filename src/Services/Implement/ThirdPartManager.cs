/*
 * Sends WeChat template messages by posting them as JSON to a service gateway. The gateway base
 * URL comes from the AppSettings:ServiceGateWayDomain setting, read once in the constructor. The
 * caller supplies the access token, which is sent as the Authorization header, and gets back the
 * gateway's CallResult.
 */
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.WechatMP;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Domain;
using BRIVELIN.Core.Exceptions;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System.Net;
using System.Threading.Tasks;

namespace BRIVELIN.Common.Base.Services.Implement
{
    public class ThirdPartManager : IThirdPartManager, IDependency
    {
        private readonly IConfiguration _configuration;

        private readonly string _serviceGatewayUrl;

        public ThirdPartManager(IConfiguration configuration)
        {
            _configuration = configuration;
            // If the setting is missing, Value is null and later URLs consist of the path alone.
            _serviceGatewayUrl = configuration.GetSection("AppSettings:ServiceGateWayDomain")?.Value;
        }

        /// <summary>
        /// 发送微信模板消息
        /// </summary>
        /// <param name="accessToken"></param>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        /// <exception cref="BRIVELINException"></exception>
        public async Task<CallResult> SendWxTemplateMsgAsync(string accessToken, SendTemplateMsgAsyncInputDto inputDto)
        {
            string url = _serviceGatewayUrl + "/ump/api/thirdpart/wxmp/sendtemplate";
            using (WebClient clt = new WebClient())
            {
                clt.Headers[HttpRequestHeader.ContentType] = "application/json";
                clt.Headers[HttpRequestHeader.ContentEncoding] = "utf-8";
                clt.Headers[HttpRequestHeader.Authorization] = accessToken;

                // UploadStringTaskAsync sends a POST by default; an error HTTP status surfaces as
                // a WebException from WebClient rather than reaching the checks below.
                string retStr = await clt.UploadStringTaskAsync(url, JsonConvert.SerializeObject(inputDto));

                if (string.IsNullOrEmpty(retStr))
                {
                    throw new BRIVELINException("推送模板消息响应为空", EnumStateCode.InternalServerError);
                }

                // The body is deserialized as-is; its fields are not checked here.
                return JsonConvert.DeserializeObject<CallResult>(retStr);
            }
        }
    }
}
