// Stand-in for the platform's service gateway (see README.md): a small HTTP server on 127.0.0.1.
// POST auth/login issues tokens; POST ump/api/thirdpart/wxmp/sendtemplate takes a template message
// with an issued token; any other route answers a CallResult built from what it was sent.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ServiceGateway
{
    public class GatewayServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentDictionary<string, Guid> _tokens = new();
        private readonly int _expiresIn;

        public string Url { get; }

        /// <param name="port">0 takes a free loopback port</param>
        /// <param name="expiresIn">seconds a token is said to last</param>
        public GatewayServer(int port = 0, int expiresIn = 7200)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _expiresIn = expiresIn;
            Url = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            _ = Task.Run(ListenAsync);
        }

        private async Task ListenAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var path = request.Url!.AbsolutePath.Trim('/');
            var token = request.Headers["Authorization"];
            var authorized = token != null && _tokens.ContainsKey(token);
            object reply;
            if (request.HttpMethod == "POST" && path == "auth/login")
            {
                reply = Login(body, request.Headers["BRIVELIN-CUSTOMER-ID"]);
            }
            else if (request.HttpMethod == "POST" && path == "ump/api/thirdpart/wxmp/sendtemplate")
            {
                reply = SendTemplate(body, authorized);
            }
            else
            {
                reply = Result(true, null, new { method = request.HttpMethod, path, query = request.Url.Query.TrimStart('?'), body, authorized });
            }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }

        private static object Result(bool success, string message, object data = null)
        {
            return new { Success = success, Message = message, Code = success ? 200 : 400, Data = data };
        }

        private static string Field(string json, string name)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                return doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private object Login(string body, string customerId)
        {
            if (string.IsNullOrEmpty(Field(body, "login_name")) || string.IsNullOrEmpty(Field(body, "pass_word")) || !Guid.TryParse(customerId, out var orgId))
            {
                return Result(false, "缺少登录名、密码或客户标识");
            }
            var accessToken = Guid.NewGuid().ToString("N");
            _tokens[accessToken] = orgId;
            return Result(true, null, new { access_token = accessToken, expires_in = _expiresIn });
        }

        private static object SendTemplate(string body, bool authorized)
        {
            if (!authorized)
            {
                return Result(false, "未授权");
            }
            var openId = Field(body, "openId");
            if (string.IsNullOrEmpty(openId) || string.IsNullOrEmpty(Field(body, "templateId")))
            {
                return Result(false, "openId或templateId为空");
            }
            return Result(true, "已发送:" + openId);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
