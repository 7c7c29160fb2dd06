/*
 * Contract for calling gateway endpoints by relative url with POST or GET, returning either the
 * raw response text or a deserialized CallResult<T>.
 */
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Domain;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 服务网关API管理器
    /// </summary>
    public interface IServiceGateWayAPIManager: IDependency
    {
        CallResult<T> Post<T>(string url, object param, string token = "");
        string Post(string url, object param, string token = "");
        CallResult<T> Get<T>(string url, object param, string token="");
        string Get(string url, object param, string token = "");
    }
}
