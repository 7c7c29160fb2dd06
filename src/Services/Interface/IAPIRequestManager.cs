using BRIVELIN.Common.Base.Models;
using BRIVELIN.Core.Domain;
using System;
using System.Net.Http;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// HTTP接口请求管理器
    /// </summary>
    public interface IAPIRequestManager
    {
        CallResult<T> Post<T>(string url, object param, EnumDomain? domain = null, string token = "");

        CallResult<T> SendRequest<T>(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null);

        /// <summary>
        /// Both optional arguments default to 0 and false when omitted.
        /// </summary>
        string GetBackendAccessToken(Guid orgId, int limitUseQty = 0, bool isForceRefresh = false);

        /// <summary>
        /// This has the same parameters as the generic overload. Calls choose between them by the
        /// type argument, e.g. SendRequest&lt;T&gt;(...) versus SendRequest(...).
        /// </summary>
        string SendRequest(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null);

        string RawPost(string url, object param, EnumDomain? domain = null, string token = "");

        CallResult<T> Get<T>(string url, object param, EnumDomain? domain = null, string token = "");

        string RawGet(string url, object param, EnumDomain? domain = null, string token = "");
    }
}
