using Autofac;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.WechatMP;
using BRIVELIN.Common.Base.Services.Implement;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BRIVELIN.Common.Base.Tests
{
    [Collection("host")]
    public class HttpTests
    {
        public class Echo
        {
            public string method { get; set; }
            public string path { get; set; }
            public string query { get; set; }
            public string body { get; set; }
            public bool authorized { get; set; }
        }

        /// <summary>
        /// Resolves from the root container, not from a tenant scope as ManagerTests does.
        /// </summary>
        private static T InRoot<T>(Func<ILifetimeScope, T> exec) => exec(IocManager.Container);

        [Fact]
        public void Backend_token_is_cached_per_tenant_until_it_expires_or_is_refreshed()
        {
            var api = InRoot(s => s.Resolve<IAPIRequestManager>());
            // Clearing the cached token first forces the next call to log in, so the test can
            // check that the new token lands in Redis.
            RedisHelper.Del("BackendToken:" + TestHost.OrgId);
            var token = api.GetBackendAccessToken(TestHost.OrgId);
            Assert.Equal(token, RedisHelper.Get("BackendToken:" + TestHost.OrgId));
            Assert.Equal(token, api.GetBackendAccessToken(TestHost.OrgId));

            var refreshed = api.GetBackendAccessToken(TestHost.OrgId, isForceRefresh: true);
            Assert.NotEqual(token, refreshed);
            Thread.Sleep(1500); // the stand-in's tokens last 11 s, cached 10 s less
            // With an 11 s token cached for 11 - 10 = 1 s, the 1.5 s sleep outlives the cache, so
            // this call logs in again and gets a token different from the refreshed one.
            Assert.NotEqual(refreshed, api.GetBackendAccessToken(TestHost.OrgId));

            // The collected log lines must show pass_word masked as ***, and must contain neither
            // the text secret nor either token.
            var logs = string.Join("\n", InRoot(s => s.Resolve<FakeLogCollector>()).GetSnapshot().Select(r => r.Message));
            Assert.Contains("\"pass_word\":\"***\"", logs);
            Assert.DoesNotContain("secret", logs);
            Assert.DoesNotContain(token, logs);
            Assert.DoesNotContain(refreshed, logs);

            var noUser = Assert.Throws<ArgumentException>(() => api.GetBackendAccessToken(TestHost.BrokenOrgId));
            Assert.Equal($"[{TestHost.BrokenOrgId}]未找到后台账号", noUser.Message);
        }

        [Fact]
        public void SendRequest_sends_get_and_post_with_the_tenants_token()
        {
            var api = InRoot(s => s.Resolve<IAPIRequestManager>());
            var post = api.SendRequest<Echo>(HttpMethod.Post, TestHost.OrgId, "/erp/api/order", new { no = "A1" }, EnumDomain.ServiceGateWayDomain);
            Assert.True(post.Success);
            Assert.Equal(("POST", "erp/api/order", "{\"no\":\"A1\"}", true), (post.Data.method, post.Data.path, post.Data.body, post.Data.authorized));

            var get = JObject.Parse(api.SendRequest(HttpMethod.Get, TestHost.OrgId, "erp/api/order", new { no = "A 1", page = 2 }, EnumDomain.ServiceGateWayDomain))["Data"];
            Assert.Equal("GET", (string)get["method"]);
            // Each property becomes name=value&, with the space form-encoded as + and a trailing &
            // left in place.
            Assert.Equal("no=A+1&page=2&", (string)get["query"]);
            Assert.True((bool)get["authorized"]);

            // Only GET and POST are accepted; any other method throws before a request is made.
            Assert.Throws<ArgumentException>(() => api.SendRequest(HttpMethod.Put, TestHost.OrgId, "erp/api/order", null, EnumDomain.ServiceGateWayDomain));
        }

        [Fact]
        public void Post_Get_RawPost_RawGet_resolve_relative_urls_against_the_domain()
        {
            var api = InRoot(s => s.Resolve<IAPIRequestManager>());
            var post = api.Post<Echo>("/a/b", new { x = 1 }, EnumDomain.ServiceGateWayDomain, "bogus");
            Assert.Equal(("POST", "a/b", false), (post.Data.method, post.Data.path, post.Data.authorized));
            Assert.Equal("x=1&", api.Get<Echo>("a/c", new { x = 1 }, EnumDomain.ServiceGateWayDomain).Data.query);
            Assert.Contains("\"path\":\"a/d\"", api.RawPost(GatewayUrl() + "/a/d", new { }));
            Assert.Contains("\"method\":\"GET\"", api.RawGet("a/e", null, EnumDomain.ServiceGateWayDomain));
        }

        private static string GatewayUrl() => InRoot(s => s.Resolve<IConfiguration>()["AppSettings:ServiceGateWayDomain"]);

        [Fact]
        public void ServiceGateWayAPIManager_reaches_the_gateway_and_needs_its_domain()
        {
            var gateway = InRoot(s => s.Resolve<IServiceGateWayAPIManager>());
            var typed = gateway.Post<Echo>("ump/api/x", new { id = 5, at = new DateTime(2026, 1, 2, 3, 4, 5) }, "bogus");
            // The DateTime is serialized as yyyy-MM-dd HH:mm:ss, with no T and no fraction.
            Assert.Equal(("POST", "{\"id\":5,\"at\":\"2026-01-02 03:04:05\"}", false), (typed.Data.method, typed.Data.body, typed.Data.authorized));
            Assert.Contains("\"path\":\"ump/api/x\"", gateway.Post("ump/api/x", new { }));
            // Only the query text before any further '?' is compared.
            Assert.Equal("id=5&", gateway.Get<Echo>("ump/api/y", new { id = 5 }).Data.query.Split('?')[0]);
            Assert.Contains("\"method\":\"GET\"", gateway.Get("ump/api/y?", new { id = 5 }));

            var missing = new ServiceGateWayAPIManager(new ConfigurationBuilder().Build());
            // A manager built on empty configuration still constructs; the missing domain only
            // throws at the first call.
            Assert.Equal("ServiceGateWayDomain未配置", Assert.Throws<BRIVELINException>(() => missing.Get("x", null)).Message);
        }

        [Fact]
        public async Task SendWxTemplateMsgAsync_posts_the_template_with_the_token()
        {
            var token = InRoot(s => s.Resolve<IAPIRequestManager>().GetBackendAccessToken(TestHost.OrgId, isForceRefresh: true));
            var manager = InRoot(s => s.Resolve<IThirdPartManager>());
            var input = new SendTemplateMsgAsyncInputDto { openId = "open-1", templateId = "TPL-BIZ", data = new { first = new { value = "t" } } };

            var sent = await manager.SendWxTemplateMsgAsync(token, input);
            Assert.True(sent.Success);
            Assert.Equal("已发送:open-1", sent.Message);
            Assert.False((await manager.SendWxTemplateMsgAsync("bogus", input)).Success);
        }
    }
}
