/*
 * Checks how tenant lifetime scopes are built, by tenant or by store. It also checks how the job
 * base classes run work once per enabled tenant and record each run in u_org_job_log. The empty
 * job classes exist only to appear in TestHost.Jobs, whose order gives their sys_job ids, and
 * JobLogs reads a job's rows back by that id. BrokenOrgId is bound to every job but has no
 * settings, so a run yields a success row for OrgId and a status 99 row for BrokenOrgId.
 * ClearJobLogs runs first so that only the current run's rows are counted.
 */
using Autofac;
using BRIVELIN.Common.Base.Job;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Exceptions;
using CSRedis;
using Xunit;

namespace BRIVELIN.Common.Base.Tests
{
    public class TenantSyncJob : BaseTenantJob
    {
    }

    public class TenantAsyncJob : BaseTenantJob
    {
    }

    public class LegacyJob : BaseJob
    {
    }

    [Collection("host")]
    public class TenantScopeAndJobTests
    {
        private static List<(Guid org_id, int? execute_status, string content)> JobLogs(Type job)
        {
            // Seed gives each job its position in Jobs plus one as its id. A type missing from
            // Jobs gives 0 and so finds no rows.
            var id = Array.IndexOf(TestHost.Jobs, job) + 1;
            return TestHost.Query<(Guid, int?, string)>("backend_platform", "SELECT org_id, execute_status, content FROM u_org_job_log WHERE sys_job_id=@id", new { id });
        }

        private static void ClearJobLogs()
        {
            TestHost.Exec("backend_platform", "DELETE FROM u_org_job_log");
        }

        [Fact]
        public async Task Scope_by_tenant_and_by_store_reads_the_tenants_database_and_redis()
        {
            string config = null, redisValue = null;
            TestHost.InTenant(scope =>
            {
                // Expects tenant, the value seeded in the tenant database, rather than platform
                // from the platform database.
                config = scope.Resolve<IConfigManager>().GetConfigValue("scope_probe");
                scope.Resolve<CSRedisClient>().Set("scope_probe", "tenant-redis");
            });
            Assert.Equal("tenant", config);
            // A separate client on database 1, the tenant's seeded Redis connection, sees the
            // value. So the scope's Redis client is the tenant's and not the root's database 0.
            Assert.Equal("tenant-redis", new CSRedisClient("127.0.0.1:6379,defaultDatabase=1").Get("scope_probe"));

            Guid byStore = Guid.Empty;
            // Here 2 is a store id, and the seed ties store 2 to OrgId, so the callback receives
            // that tenant.
            await TenantLifetimeScopeBuilder.BuildAsync(2, async (scope, tenantId) =>
            {
                byStore = tenantId;
                redisValue = await scope.Resolve<CSRedisClient>().GetAsync("scope_probe");
            }, TestHost.TenantDb(TestHost.OrgId));
            Assert.Equal(TestHost.OrgId, byStore);
            Assert.Equal("tenant-redis", redisValue);
        }

        [Fact]
        public void Scope_fails_for_a_tenant_without_settings_and_for_an_unknown_store()
        {
            var ran = false;
            // BrokenOrgId has no connection strings in Redis, so the build fails before the
            // callback runs.
            var noKey = Assert.Throws<BRIVELINException>(() => TenantLifetimeScopeBuilder.Build(TestHost.BrokenOrgId, (_, _) => ran = true));
            Assert.Contains("未找到SQLServer连接字符串", noKey.Message);
            var noStore = Assert.Throws<BRIVELINException>(() => TenantLifetimeScopeBuilder.Build(999, (_, _) => ran = true));
            Assert.Equal("未找到对应的租户信息", noStore.Message);
            // Neither failing build ran its callback.
            Assert.False(ran);
        }

        [Fact]
        public void BaseTenantJob_runs_each_enabled_tenant_and_logs_success_and_failure()
        {
            ClearJobLogs();
            var seen = new List<Guid>();
            // The same OrgId database options are passed for every tenant, yet only OrgId reaches
            // the callback, because BrokenOrgId's scope fails to build.
            new TenantSyncJob().RunInLifeTimeScope((scope, orgId) =>
            {
                scope.Resolve<IOrderManager>().GetFlowSerialNo();
                lock (seen) seen.Add(orgId);
            }, TestHost.TenantDb(TestHost.OrgId));

            Assert.Equal(new[] { TestHost.OrgId }, seen);
            var logs = JobLogs(typeof(TenantSyncJob));
            // One row per tenant bound to the job: success for OrgId and status 99 for
            // BrokenOrgId.
            Assert.Equal(2, logs.Count);
            var ok = logs.Single(l => l.org_id == TestHost.OrgId);
            Assert.Equal(1, ok.execute_status);
            Assert.Equal("TenantSyncJob - 已成功执行", ok.content);
            var failed = logs.Single(l => l.org_id == TestHost.BrokenOrgId);
            Assert.Equal(99, failed.execute_status);
            Assert.Contains("执行出错:", failed.content);
            Assert.DoesNotContain("已成功执行", failed.content);
        }

        [Fact]
        public async Task BaseTenantJob_async_work_that_throws_is_logged_as_failed()
        {
            ClearJobLogs();
            await new TenantAsyncJob().RunInLifeTimeScopeAsync(async (scope, orgId) =>
            {
                await Task.Yield();
                // Thrown after an await, so the failure comes from the awaited task rather than
                // from the synchronous call.
                throw new InvalidOperationException("work failed");
            }, TestHost.TenantDb(TestHost.OrgId));

            var log = JobLogs(typeof(TenantAsyncJob)).Single(l => l.org_id == TestHost.OrgId);
            Assert.Equal(99, log.execute_status);
            // The content is the job's class name, then the error marker, then the exception's
            // message.
            Assert.Equal("TenantAsyncJob - 执行出错:work failed", log.content);
            // An async lambda passed to the synchronous entry point is expected to be refused with
            // a BRIVELINException.
            Assert.Throws<BRIVELINException>(() => new TenantAsyncJob().RunInLifeTimeScope(async (scope, orgId) => await Task.Yield()));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task BaseJob_runs_each_enabled_tenant_in_its_scope(bool isAsync)
        {
            ClearJobLogs();
            string result = null;
            var job = new LegacyJob();
            if (isAsync)
            {
                // RunInLifeTimeScopeAsync takes no execBeforeScope, so the work uses no SQL Server context.
                await job.RunInLifeTimeScopeAsync(async scope => result = scope.Resolve<IOrderManager>().GetFlowSerialNo());
                Assert.StartsWith("F", result);
            }
            else
            {
                // The sync path passes the tenant database options, so the config read returns
                // tenant.
                job.RunInLifeTimeScope(scope => result = scope.Resolve<IConfigManager>().GetConfigValue("scope_probe"), TestHost.TenantDb(TestHost.OrgId));
                Assert.Equal("tenant", result);
            }

            var logs = JobLogs(typeof(LegacyJob));
            // Both paths log success for OrgId and failure for BrokenOrgId.
            Assert.Equal(1, logs.Single(l => l.org_id == TestHost.OrgId).execute_status);
            Assert.Equal(99, logs.Single(l => l.org_id == TestHost.BrokenOrgId).execute_status);
        }
    }
}
