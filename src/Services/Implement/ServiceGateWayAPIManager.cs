/*
 * Routes gateway calls by prefixing each relative url with a domain read from configuration, then
 * delegates to HttpRequestHelper. Every public method first runs PreCheck, so a missing domain
 * fails with a BRIVELINException instead of sending a request. The GET methods also build a query
 * string from param with GetUrlParams before delegating.
 */
using BRIVELIN.Core.Domain;
using Microsoft.Extensions.Configuration;
using System;
using System.Text;
using System.Web;
using System.Reflection;

namespace BRIVELIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 服务网关API管理器
    /// </summary>
    public class ServiceGateWayAPIManager: Interface.IServiceGateWayAPIManager
    {
        private readonly string _domain;
        public ServiceGateWayAPIManager(IConfiguration configuration)
        {
            // A missing key leaves _domain null without failing construction; the error is
            // deferred to PreCheck on the first call.
            _domain = configuration.GetSection("AppSettings:ServiceGateWayDomain")?.Value;
        }

        private void PreCheck()
        {
            if (string.IsNullOrEmpty(_domain))
            {
                throw new Core.Exceptions.BRIVELINException("ServiceGateWayDomain未配置", EnumStateCode._系统错误);
            }
        }

        public CallResult<T> Post<T>(string url, object param, string token = "")
        {
            PreCheck();
            // The url is joined with a single "/", so it is expected to be relative with no
            // leading slash.
            return Helpers.HttpRequestHelper.Post<T>(_domain + "/" + url, param, token);
        }

        public string Post(string url, object param, string token = "")
        {
            PreCheck();
            return Helpers.HttpRequestHelper.Post(_domain + "/" + url, param, token);
        }

        public CallResult<T> Get<T>(string url, object param, string token = "")
        {
            PreCheck();
            // Interpolating the StringBuilder calls its ToString, giving an empty string when
            // GetUrlParams appended nothing.
            return Helpers.HttpRequestHelper.Get<T>($"{_domain}/{url}{GetUrlParams(url, param)}", param, token);
        }

        private StringBuilder GetUrlParams(string url, object param) 
        {
            StringBuilder sb = new StringBuilder();
            // A null url or param returns an empty builder, so nothing is added to the address.
            if (param != null && url != null)
            {
                foreach (var item in param.GetType().GetProperties())
                {
                    // For url "orders" and param new { id = 5 } the result is "?id=5&"; for url
                    // "orders?x=1" it is "&id=5&".
                    sb.Append($"{item.Name}={HttpUtility.UrlEncode(item.GetValue(param)?.ToString())}&");
                }

                // A url without a query gets "?", one with a query gets "&", and one already ending
                // in "?" or "&" gets the pairs appended with no extra separator.
                if (!url.Contains('?'))
                {
                    sb.Insert(0, "?");
                }
                else if (!url.EndsWith("?") && !url.EndsWith("&"))
                {
                    sb.Insert(0, "&");
                }
            }
            return sb;
        }

        public string Get(string url, object param, string token = "")
        {
            PreCheck();
            return Helpers.HttpRequestHelper.Get($"{_domain}/{url}{GetUrlParams(url,param)}", param, token);
        }
    }
}
