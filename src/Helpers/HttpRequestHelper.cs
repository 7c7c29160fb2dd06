/*
 * Sends JSON POST and query-string GET requests over WebClient and returns the response body as
 * text, or deserializes it into a CallResult<T> envelope. Each generic method calls its
 * string-returning twin and only adds deserialization, so headers, encoding and empty-response
 * checks live in the two string methods. Every call creates and disposes its own WebClient, so no
 * state is shared between requests. A non-empty token is sent as the Authorization header.
 */
using BRIVELIN.Core.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace BRIVELIN.Common.Base.Helpers
{
    /// <summary>
    /// http请求
    /// </summary>
    public class HttpRequestHelper
    {
        /// <summary>
        /// POST
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="url"></param>
        /// <param name="param"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public static CallResult<T> Post<T>(string url, object param, string token = "")
        {
            // Newtonsoft ignores unknown JSON members by default, so only the fields CallResult<T>
            // declares are filled; a body of "null" yields a null result.
            string response = Post(url, param, token);
            return JsonConvert.DeserializeObject<CallResult<T>>(response);
        }

        public static string Post(string url, object param, string token = "")
        {
            using (WebClient webClient = new WebClient())
            {
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (!string.IsNullOrEmpty(token))
                {
                    // The token goes in unchanged, so any scheme prefix such as "Bearer " must
                    // already be part of it.
                    webClient.Headers[HttpRequestHeader.Authorization] = token;
                }

                // DateTime values are written with second precision and no offset or fraction; a
                // null param serializes to the text "null".
                var jsonStr = JsonConvert.SerializeObject(param, new IsoDateTimeConverter
                {
                    DateTimeFormat = "yyyy-MM-dd HH:mm:ss"
                });

                //发送请求
                byte[] postBytes = webClient.UploadData(url, Encoding.UTF8.GetBytes(jsonStr));
                // UploadData without a method argument sends POST, and a non-success HTTP status
                // throws WebException before this check is reached.
                if (postBytes == null)
                {
                    throw new Exception("响应为空");
                }

                //处理响应
                string response = Encoding.UTF8.GetString(postBytes);
                // An empty body is treated as a failure, so endpoints that answer with no content
                // cannot be called through this method.
                if (string.IsNullOrEmpty(response))
                {
                    throw new Exception("响应文本为空");
                }
                return response;
            }
        }

        public static CallResult<T> Get<T>(string url, object param, string token = "")
        {
            string response = Get(url, param, token);
            return JsonConvert.DeserializeObject<CallResult<T>>(response);
        }

        public static string Get(string url, object param, string token = "")
        {
            using (WebClient webClient = new WebClient())
            {
                webClient.Encoding = Encoding.UTF8;
                webClient.Headers[HttpRequestHeader.ContentType] = "application/json";
                if (!string.IsNullOrEmpty(token))
                {
                    webClient.Headers[HttpRequestHeader.Authorization] = token;
                }

                // The query built here always follows a "?" appended to url and keeps a trailing
                // "&"; a null param leaves url with a bare "?".
                StringBuilder sb = new StringBuilder();
                if (param != null)
                {
                    foreach (var item in param.GetType().GetProperties())
                    {
                        // For new { id = 5, name = "a b" } this gives "id=5&name=a+b&"; a null
                        // property value encodes to an empty value, as "name=&".
                        sb.Append($"{item.Name}={HttpUtility.UrlEncode(item.GetValue(param)?.ToString())}&");
                    }
                }

                //发送请求
                string response = webClient.DownloadString(url + "?" + sb.ToString());
                if (string.IsNullOrEmpty(response))
                {
                    throw new Exception("响应文本为空");
                }
                return response;
            }
        }
    }
}
