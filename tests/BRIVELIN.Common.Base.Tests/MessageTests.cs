/*
 * Checks end to end that the message-publishing managers reach CAP subscribers. TestSubscriber's
 * handlers push each delivered message's topic and a text summary into one static queue. Each test
 * publishes through a manager resolved from the root container or a tenant scope, then polls that
 * queue with WaitFor for texts carrying a Guid-based marker. The queue is never emptied, so every
 * match has to filter by that marker. One test briefly swaps IocManager.Container, which is sound
 * only because the host collection runs with parallelization turned off.
 */
using Autofac;
using BRIVELIN.Common.Base.Cap;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.Cap;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using CSRedis;
using DotNetCore.CAP;
using System.Collections.Concurrent;
using System.Text.Json;
using Xunit;

namespace BRIVELIN.Common.Base.Tests
{
    /// <summary>
    /// A service's message handler: the tenant messages run in their tenant's scope.
    /// </summary>
    public class TestSubscriber : BaseCapSubscribe
    {
        /// <summary>
        /// Static because TestHost registers the subscriber as transient, so each delivery may get
        /// a new instance. It is a concurrent queue because CAP calls the handlers on its own
        /// threads rather than on the test's thread.
        /// </summary>
        public static readonly ConcurrentQueue<(string topic, string text)> Received = new();

        /// <summary>
        /// data is a JsonElement, so the handlers accept any payload shape and the tests compare
        /// raw JSON text.
        /// </summary>
        public class TenantMsg : BaseCapMsgDto
        {
            public JsonElement data { get; set; }
        }

        /// <summary>
        /// Keeps the raw JSON so the send test can look for fields such as bizId in the text.
        /// </summary>
        [CapSubscribe("sys.biz.msg.generate")]
        public void OnBizMsg(JsonElement msg) => Received.Enqueue(("sys.biz.msg.generate", msg.GetRawText()));

        /// <summary>
        /// Records org_id, a bar and the payload's key property. The template test uses that key to
        /// find the stored payload in Redis.
        /// </summary>
        [CapSubscribe("push.template.msg")]
        public void OnTemplate(TenantMsg msg) => Received.Enqueue(("push.template.msg", msg.org_id + "|" + msg.data.GetProperty("key").GetString()));

        /// <summary>
        /// Runs inside the message's tenant scope with the tenant database options. The text
        /// therefore starts with scope_probe as read there, which is seeded as tenant in the tenant
        /// database against platform in the platform one, followed by org_id and the raw data, all
        /// joined by a bar.
        /// </summary>
        [CapSubscribe("account.storevaluecard.change")]
        public void OnAccount(TenantMsg msg) => RunInLifeTimeScope(msg, scope =>
            Received.Enqueue(("account.storevaluecard.change", scope.Resolve<IConfigManager>().GetConfigValue("scope_probe") + "|" + msg.org_id + "|" + msg.data.GetRawText())),
            TestHost.TenantDb(msg.org_id));
    }

    [Collection("host")]
    public class MessageTests
    {
        /// <summary>
        /// Polls every 100 ms for up to 15 seconds until at least atLeast texts on the topic match.
        /// On timeout it returns what it has, so an Assert.Single on the result fails with zero
        /// items instead of hanging. It returns as soon as the count is reached, so that call never
        /// sees a duplicate that arrives later.
        /// </summary>
        private static List<string> WaitFor(string topic, Func<string, bool> match, int atLeast = 1)
        {
            var until = DateTime.Now.AddSeconds(15);
            List<string> found;
            while ((found = TestSubscriber.Received.Where(m => m.topic == topic && match(m.text)).Select(m => m.text).ToList()).Count < atLeast && DateTime.Now < until)
            {
                Thread.Sleep(100);
            }
            return found;
        }

        [Fact]
        public void SendSysBizMsg_publishes_once_within_30_seconds()
        {
            var content = "stock low " + Guid.NewGuid();
            using (var scope = IocManager.Container.BeginLifetimeScope())
            {
                var manager = scope.Resolve<ISysBizMsgManager>();
                // The first two calls repeat the type, bizId 42 and the content, while the third
                // differs only in bizId 43. The test therefore expects one message per bizId, not
                // one per call.
                manager.SendSysBizMsg((EnumSysBizMsgType)3, 42, content);
                manager.SendSysBizMsg((EnumSysBizMsgType)3, 42, content);
                manager.SendSysBizMsg((EnumSysBizMsgType)3, 43, content);
            }
            Assert.Single(WaitFor("sys.biz.msg.generate", t => t.Contains(content) && t.Contains("\"bizId\":42")));
            Assert.Single(WaitFor("sys.biz.msg.generate", t => t.Contains(content) && t.Contains("\"bizId\":43")));
            // WaitFor returned at the first match, so the test waits and counts again to catch a
            // late duplicate for 42.
            Thread.Sleep(500);
            Assert.Single(WaitFor("sys.biz.msg.generate", t => t.Contains(content) && t.Contains("\"bizId\":42")));
        }

        [Fact]
        public void UpdateMbrACAccount_reaches_a_handler_running_in_the_tenants_scope()
        {
            var orderNo = "A" + Guid.NewGuid().ToString("N");
            TestHost.InTenant(scope => scope.Resolve<IMemberManager>().UpdateMbrACAccount(TestHost.OrgId, 1, 77, 12.5m, orderNo, "top up"));

            // The expected text is tenant, OrgId and the JSON data joined by bars, and the data
            // carries user 77, amount 12.5 and type 1 from the call.
            var text = Assert.Single(WaitFor("account.storevaluecard.change", t => t.Contains(orderNo)));
            Assert.StartsWith($"tenant|{TestHost.OrgId}|", text);
            // The split limit of 3 keeps any bar inside the JSON within the third part.
            var data = JsonDocument.Parse(text.Split('|', 3)[2]).RootElement;
            Assert.Equal(77, data.GetProperty("user_id").GetInt64());
            Assert.Equal(12.5m, data.GetProperty("amount").GetDecimal());
            Assert.Equal(1, data.GetProperty("type").GetInt32());

            var root = IocManager.Container;
            TestHost.InTenant(scope =>
            {
                // The manager is resolved before the swap, so only the lookups it makes afterwards
                // see the empty container.
                var manager = scope.Resolve<IMemberManager>();
                IocManager.Container = new ContainerBuilder().Build(); // no message broker to publish to
                try
                {
                    // With nothing registered, the publish has no broker to resolve, and the test
                    // expects that failure to reach the caller as an exception.
                    Assert.ThrowsAny<Exception>(() => manager.UpdateMbrACAccount(TestHost.OrgId, 1, 77, 1m, orderNo, "lost"));
                }
                finally
                {
                    // Restored in finally so the remaining tests keep the real container even if
                    // the assertion fails.
                    IocManager.Container = root;
                }
            });
        }

        [Fact]
        public void PublishWrap_delivers_the_tenant_and_its_data()
        {
            var orderNo = "W" + Guid.NewGuid().ToString("N");
            using (var scope = IocManager.Container.BeginLifetimeScope())
            {
                scope.Resolve<ICapPublisher>().PublishWrap("account.storevaluecard.change", TenantCapMsgFactory.Create(TestHost.OrgId, new { order_no = orderNo }));
            }
            // An exact match: the factory's anonymous data arrives as JSON holding only order_no,
            // after the tenant prefix that OnAccount adds.
            Assert.Equal($"tenant|{TestHost.OrgId}|{{\"order_no\":\"{orderNo}\"}}", Assert.Single(WaitFor("account.storevaluecard.change", t => t.Contains(orderNo))));
        }

        [Fact]
        public void PushBizChangeTemplateMsg_keeps_the_payload_in_redis_and_drops_repeats()
        {
            var title = "order " + Guid.NewGuid();
            // Each flag starts at the opposite of its expected value, so the assertions fail if
            // the tenant scope never runs the lambda.
            bool first = false, repeat = true, noCate = true, noOpenId = true, noTemplate = true;
            string payload = null;
            TestHost.InTenant(scope =>
            {
                var manager = scope.Resolve<IWXMPManager>();
                first = manager.PushBizChangeTemplateMsg(TestHost.OrgId, "order", "open-1", title, "shipped", mpAppId: "wx-app");
                // The same title and content again, this time without mpAppId, and it is expected
                // to be refused as a repeat.
                repeat = manager.PushBizChangeTemplateMsg(TestHost.OrgId, "order", "open-1", title, "shipped");
                noCate = manager.PushBizChangeTemplateMsg(TestHost.OrgId, "", "open-1", title, "again");
                noOpenId = manager.PushBizChangeTemplateMsg(TestHost.OrgId, "order", "", title, "again");
                // Renaming the config key hides the template id from the lookup for the next call.
                // The line after that call renames it back so later runs find TPL-BIZ again.
                TestHost.Exec("backend_platform", "UPDATE tb_sys_config_param SET config_key='off' WHERE config_value='TPL-BIZ'");
                noTemplate = manager.PushBizChangeTemplateMsg(TestHost.OrgId, "order", "open-1", title, "again");
                TestHost.Exec("backend_platform", "UPDATE tb_sys_config_param SET config_key='wx_template_msg_业务变更通知' WHERE config_value='TPL-BIZ'");
                // The part after the bar in the handler's text names the Redis payload. Exactly
                // one pushed message may point at a payload containing this run's title.
                var text = Assert.Single(WaitFor("push.template.msg", t => t.StartsWith(TestHost.OrgId.ToString())
                    && scope.Resolve<CSRedisClient>().Get("push_wxmp_template_msg_data:" + t.Split('|')[1])?.Contains(title) == true));
                payload = scope.Resolve<CSRedisClient>().Get("push_wxmp_template_msg_data:" + text.Split('|')[1]);
            });

            Assert.True(first);
            Assert.False(repeat);
            Assert.False(noCate);
            Assert.False(noOpenId);
            Assert.False(noTemplate);
            var dto = JsonDocument.Parse(payload).RootElement;
            Assert.Equal("TPL-BIZ", dto.GetProperty("templateId").GetString());
            Assert.Equal("open-1", dto.GetProperty("openId").GetString());
            Assert.Equal("wx-app", dto.GetProperty("miniprogram").GetProperty("appid").GetString());
        }
    }
}
