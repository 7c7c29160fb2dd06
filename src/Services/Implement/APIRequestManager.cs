/*
 * Sends JSON POST and query-string GET requests, either to an absolute URL or to a path under a
 * base URL read from configuration for an EnumDomain value, and parses replies into CallResult<T>
 * or returns them as raw text. The public methods only build the URL and pick a token; all traffic
 * goes through InternalPost or InternalGet, which send synchronously, throw on non-success status
 * and return the body. SendRequest adds an organization's backend access token, which
 * GetBackendAccessToken logs in for and caches in Redis under "BackendToken:{orgId}". POST request
 * and response bodies are logged with password and access token values masked.
 */
using CSRedis;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Domain;
using BRIVELIN.Core.Exceptions;
using BRIVELIN.Core.Extensions;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace BRIVELIN.Common.Base.Services.Implement
{
    public class APIRequestManager : IAPIRequestManager, IDependency
    {

        /// <summary>
        /// Read only in GetBackendAccessToken, to load the organization's backend login name and
        /// password.
        /// </summary>
        private readonly IOpRepository _opRepository;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Holds backend access tokens per organization until their shortened expiry passes.
        /// </summary>
        private readonly CSRedis.CSRedisClient _redisClient;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<APIRequestManager> _logger;

        public APIRequestManager(IOpRepository opRepository, IConfiguration configuration, CSRedis.CSRedisClient redisClient, IHttpClientFactory httpClientFactory, ILogger<APIRequestManager> logger)
        {
            _opRepository = opRepository;
            _configuration = configuration;
            _redisClient = redisClient;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }
        /// <summary>
        /// Reads the base URL from configuration key "AppSettings:" plus the enum's description
        /// text and throws when it is missing or empty, so an unconfigured domain fails before any
        /// request is sent.
        /// </summary>
        private string GetDomainConfigUrl(Models.EnumDomain domain)
        {
            string domainKey = domain.ToDescription();
            string key = "AppSettings:" + domainKey;

            string originalUrl = _configuration.GetSection(key)?.Value;
            if (string.IsNullOrEmpty(originalUrl))
            {
                throw new ArgumentException("站点配置URL未找到，请在appsettings.json中配置AppSettings:" + domainKey);
            }
            return originalUrl;
        }
        /// <summary>
        /// With no domain the url is returned untouched and must already be absolute; with a
        /// domain, one leading slash is dropped so that path "/order/list" and base "B" give
        /// "B/order/list" rather than "B//order/list".
        /// </summary>
        private string GetUrl(string url, Models.EnumDomain? domain)
        {
            if (domain.HasValue)
            {
                if (url.StartsWith("/"))
                {
                    url = url.Remove(0, 1);
                }
                url = GetDomainConfigUrl(domain.Value) + "/" + url;
            }
            return url;
        }

        /// <summary>
        /// The token is sent exactly as given, and an empty token sends no Authorization header; no
        /// backend login happens here.
        /// </summary>
        public CallResult<T> Post<T>(string url, object param, Models.EnumDomain? domain = null, string token = "")
        {
            return InternalPost<T>(GetUrl(url, domain), param, token);
        }

        /// <summary>
        /// Throws when the raw body is empty instead of deserializing it, then parses it as
        /// CallResult&lt;T&gt;.
        /// </summary>
        public CallResult<T> SendRequest<T>(HttpMethod httpMethod, Guid orgId, string url, object param, Models.EnumDomain? domain = null)
        {
            var result = SendRequest(httpMethod, orgId, url, param, domain);
            if (string.IsNullOrEmpty(result))
            {
                throw new BRIVELINException("响应为空");
            }
            return JsonConvert.DeserializeObject<CallResult<T>>(result);
        }

        /// <summary>
        /// Returns the cached token unless it is absent or isForceRefresh is true; otherwise logs
        /// in through the gateway domain's "auth/login" and caches the new token.
        /// </summary>
        public string GetBackendAccessToken(Guid orgId, int limitUseQty = 0, bool isForceRefresh = false)
        {
            var token = _redisClient.Get("BackendToken:" + orgId.ToString());
            if (string.IsNullOrEmpty(token) || isForceRefresh)
            {
                var loginApiUrl = GetUrl("auth/login", Models.EnumDomain.ServiceGateWayDomain);

                // Takes the first active backend employee of the organization; with no such row
                // the method throws before any HTTP call.
                var backendUser = _opRepository.SqlFirstOrDefaultAnonymousType(@"SELECT login_name,pass_word FROM u_org_employee WHERE org_id=@orgId AND is_backend=1 AND status=1 ", new { login_name = "", pass_word = "" }, new
                {
                    orgId
                });

                if (backendUser == null)
                {
                    throw new ArgumentException($"[{orgId}]未找到后台账号");
                }

                // The login goes through InternalPost with an empty token, so its only extra
                // header is the customer id added below.
                var result = InternalPost<dynamic>(loginApiUrl, new
                {
                    backendUser.login_name,
                    pass_word = backendUser.pass_word,
                    emp_id = (long?)null,
                    isLimitUseQty = true,
                    limitUseQty,
                }, "", headers =>
                {
                    headers.Add("BRIVELIN-CUSTOMER-ID", orgId.ToString());
                });

                if (result == null)
                {
                    throw new BRIVELINException("响应为空");
                }
                if (!result.Success)
                {
                    throw new BRIVELINException("登录失败，" + result.Message);
                }
                // expires_in is turned to text and then parsed, so a missing or non-numeric value
                // throws here and nothing is cached.
                token = Convert.ToString(result.Data.access_token);
                int expiresTime = Convert.ToInt32(result.Data.expires_in.ToString());

                _logger.LogInformation($"[{orgId}]获取后台AccessToken成功，expires_in:{expiresTime}");

                // The cache entry expires 10 seconds before the token does: 7200 becomes 7190,
                // while a value of 10 or less, such as 5, is kept as is.
                if (expiresTime > 10)//自动提前10秒失效
                {
                    expiresTime = expiresTime - 10;
                }
                _redisClient.Set("BackendToken:" + orgId.ToString(), token, expiresTime);
            }
            return token;
        }


        /// <summary>
        /// The backend token is fetched, and may trigger a login, before the method is checked, so
        /// an unsupported method still costs a token lookup before the ArgumentException.
        /// </summary>
        public string SendRequest(HttpMethod httpMethod, Guid orgId, string url, object param, Models.EnumDomain? domain = null)
        {
            var token = GetBackendAccessToken(orgId);

            if (httpMethod == HttpMethod.Post)
            {
                return InternalPost(GetUrl(url, domain), param, token);
            }
            else if (httpMethod == HttpMethod.Get)
            {
                return InternalGet(GetUrl(url, domain), param, token);
            }
            else
            {
                throw new ArgumentException("不支持的httpMethod:" + httpMethod.Method);
            }
        }
        /// <summary>
        /// Same path as Post but returns the response body unparsed.
        /// </summary>
        public string RawPost(string url, object param, Models.EnumDomain? domain = null, string token = "")
        {
            return InternalPost(GetUrl(url, domain), param, token);
        }


        public CallResult<T> Get<T>(string url, object param, Models.EnumDomain? domain = null, string token = "")
        {
            return InternalGet<T>(GetUrl(url, domain), param, token);
        }

        public string RawGet(string url, object param, Models.EnumDomain? domain = null, string token = "")
        {
            return InternalGet(GetUrl(url, domain), param, token);
        }

        /// <summary>
        /// post请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="param"></param>
        /// <param name="token">Token无需Bearer</param>
        /// <param name="setHeader">设置Header回调，可为空
        /// <example>此处设置了Accept属性
        /// <code>
        /// (headers) =>
        /// {
        ///     headers.Accept.Clear();
        ///     headers.Add("Accept", accept);
        /// }
        /// </code>
        /// </example>
        /// </param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private CallResult<T> InternalPost<T>(string url, object param, string token = "", Action<System.Net.Http.Headers.HttpRequestHeaders>? setHeader = null)
        {

            // The body text is parsed into CallResult<T>; the Success, Message and Data fields
            // read by callers come from that JSON.
            var result = JsonConvert.DeserializeObject<CallResult<T>>(InternalPost(url, param, token, setHeader) ?? "{}");

            return result;
        }

        private string InternalPost(string url, object param, string token = "", Action<System.Net.Http.Headers.HttpRequestHeaders>? setHeader = null)
        {
            // A fresh client from the factory is used per request, so no headers carry over
            // between calls.
            var client = _httpClientFactory.CreateClient();
            // DateTime values in the body are written as "yyyy-MM-dd HH:mm:ss"; other values use
            // Json.NET defaults.
            var reqBody = JsonConvert.SerializeObject(param, new JsonConverter[] { new IsoDateTimeConverter { DateTimeFormat = "yyyy-MM-dd HH:mm:ss" } });

            // A new id per call pairs the request log line with its response log line.
            var reqId = Guid.NewGuid().ToString("N");
            _logger.LogInformation($"[{reqId}]请求地址：{url},请求参数：{HideSecrets(reqBody)}");

            var request = new HttpRequestMessage(HttpMethod.Post, url);

            request.Content = new StringContent(reqBody, Encoding.UTF8, "application/json");

            // The token goes into Authorization verbatim, with no scheme prefix added.
            if (!string.IsNullOrEmpty(token))//token不为空就添加
            {
                request.Headers.Add("Authorization", token);
            }
            // The callback runs after Authorization is set, so it can add headers or change the
            // ones already there.
            if (setHeader != null)//header不为空就添加
            {
                setHeader(request.Headers);
            }

            // The call blocks the thread, and a non-2xx status throws before the body is read, so
            // error bodies are never logged.
            var response = client.Send(request);

            response.EnsureSuccessStatusCode();

            var result = response.Content.ReadAsStringAsync().Result;
            _logger.LogInformation($"[{reqId}]响应数据：{HideSecrets(result)}");
            if (result == null)
            {
                throw new Exception("响应为空");
            }
            return result;
        }
        /// <summary>
        /// 日志中隐去登录密码与AccessToken的值
        /// </summary>
        private static string HideSecrets(string json)
        {
            // Replaces the string value of any "pass_word" or "access_token" property, handling
            // escaped quotes inside it: {"pass_word":"a\"b"} becomes {"pass_word":"***"}. Values
            // that are not quoted strings are left as they are.
            return Regex.Replace(json, @"(""(?:pass_word|access_token)""\s*:\s*)""(?:[^""\\]|\\.)*""", "$1\"***\"");
        }
        /// <summary>
        /// Get请求
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="param"></param>
        /// <param name="token">Token无需Bearer</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private CallResult<T> InternalGet<T>(string url, object param, string token = "")
        {
            // No fallback is given for the body, unlike InternalPost<T>; the text is parsed
            // straight into CallResult<T>.
            var result = JsonConvert.DeserializeObject<CallResult<T>>(InternalGet(url, param, token));

            return result;
        }
        /// <summary>
        /// Get请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="param"></param>
        /// <param name="token">Token无需Bearer</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private string InternalGet(string url, object param, string token = "", Action<System.Net.Http.Headers.HttpRequestHeaders>? setHeader = null)
        {
            var client = _httpClientFactory.CreateClient();

            // Each public property of param becomes name=value with the value URL-encoded through
            // ToString(), so new { a = 1, b = "x y" } gives "a=1&b=x+y&". A null property value
            // gives "name=&", and DateTime values use the current culture's text form.
            StringBuilder pars = new StringBuilder();
            if (param != null)
            {
                foreach (var p in param.GetType().GetProperties())
                {
                    pars.Append($"{p.Name}={HttpUtility.UrlEncode(p.GetValue(param)?.ToString())}&");
                }
            }

            // "?" is always appended, so url must not already carry a query string; without params
            // the URL ends in a bare "?".
            var request = new HttpRequestMessage(HttpMethod.Get, url + "?" + pars.ToString());

            if (!string.IsNullOrEmpty(token))//token不为空就添加
            {
                request.Headers.Add("Authorization", token);
            }
            if (setHeader != null)//header不为空就添加
            {
                setHeader(request.Headers);
            }
            var response = client.Send(request);

            response.EnsureSuccessStatusCode();

            // Unlike the POST path, neither the GET URL nor its response is logged.
            var result = response.Content.ReadAsStringAsync().Result;
            if (result == null)
            {
                throw new Exception("响应为空");
            }
            return result;
        }
    }
}
