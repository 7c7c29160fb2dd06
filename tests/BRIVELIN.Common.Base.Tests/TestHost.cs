/*
 * Builds, starts and seeds the environment shared by every test in the host collection. That means
 * Redis keys holding each tenant's connection strings, platform and tenant rows in local MySQL
 * databases, and a generic host wired through Autofac with CAP, EF Core and Redis. The built
 * Autofac root becomes IocManager.Container, which tenant scopes are built from. TenantDb,
 * InTenant and InTenantAsync wrap the tenant scope builder with the tenant's database options, and
 * Query and Exec let tests read and change rows directly. Parallelization is turned off for the
 * assembly because the tests share this state.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using BRIVELIN.Autofac.Extensions;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Core.Dependency;
using BRIVELIN.CSRedisCore;
using BRIVELIN.EntityFrameworkCore.DbContexts;
using BRIVELIN.EntityFrameworkCore.Extensions;
using CapInMemoryQueue;
using CSRedis;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MySqlConnector;
using ServiceGateway;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BRIVELIN.Common.Base.Tests
{
    /// <summary>
    /// Gives every class in the host collection one TestHost instance, initialised once before them
    /// and disposed after them.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<TestHost>
    {
    }

    /// <summary>
    /// Composes the root container as a back-end service does, starts it, and seeds one tenant
    /// (OrgId, stores 1 and 2) and a tenant bound to the jobs that has no settings (BrokenOrgId).
    /// </summary>
    public sealed class TestHost : IAsyncLifetime
    {
        /// <summary>
        /// Prefix for local MySQL connections; callers append the database name.
        /// </summary>
        public const string MySql = "Server=127.0.0.1;Port=3306;User=backend;Password=backend;Database=";
        public static readonly Guid OrgId = Guid.Parse("6f1c2b8e-3d4a-4e5f-9a0b-1c2d3e4f5a6b");
        public static readonly Guid BrokenOrgId = Guid.Parse("0a9b8c7d-6e5f-4a3b-8c1d-2e3f4a5b6c7d");
        /// <summary>
        /// The order sets the sys_job ids: Seed gives each type its index plus one, and the job
        /// tests look their rows up the same way.
        /// </summary>
        public static readonly Type[] Jobs = { typeof(TenantSyncJob), typeof(TenantAsyncJob), typeof(LegacyJob) };

        /// <summary>
        /// Its Url is handed to the host as AppSettings:ServiceGateWayDomain, and it is disposed
        /// when the host stops.
        /// </summary>
        public GatewayServer Gateway { get; } = new GatewayServer(expiresIn: 11);
        private IHost _host;

        public async Task InitializeAsync()
        {
            // Database 0 is the root Redis. The keys below point OrgId at its MySQL databases and
            // at Redis database 1. BrokenOrgId gets no keys, which is what makes its scopes fail.
            var redis = new CSRedisClient("127.0.0.1:6379,defaultDatabase=0");
            RedisHelper.Initialization(redis);
            redis.Set($"CUSTOMER_{OrgId}:DB_CONNSTR_SQLSERVER", MySql + "backend_tenant");
            redis.Set($"CUSTOMER_{OrgId}:DB_CONNSTR_MYSQL:ERP", MySql + "backend_erp");
            redis.Set($"CUSTOMER_{OrgId}:REDIS_CONNSTR:ERP", "127.0.0.1:6379,defaultDatabase=1");
            redis.Set($"CUSTOMER_{OrgId}:XCX_APP_ID:MALL", "wx-mall-app");
            Seed();

            _host = new HostBuilder()
                .UseServiceProviderFactory(new AutofacServiceProviderFactory(builder => builder.RegisterModule()))
                .ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["AppSettings:ServiceGateWayDomain"] = Gateway.Url
                }))
                .ConfigureServices(services =>
                {
                    services.AddHttpClient();
                    services.AddFakeLogging();
                    // CAP keeps its message store in PostgreSQL and carries messages over an
                    // in-memory queue, so subscribers in this process receive what the tests
                    // publish.
                    services.AddCap(cap =>
                    {
                        cap.UsePostgreSql("Host=127.0.0.1;Database=backend_cap;Username=backend;Password=backend");
                        cap.UseInMemoryQueue();
                    });
                    var platform = MySql + "backend_platform";
                    // AutoDetect opens a connection to read the server version, so MySQL has to be
                    // reachable whenever these options are built.
                    services.AddDbContext<EfCoreDbContext>(options => options.UseMySql(platform, ServerVersion.AutoDetect(platform)));
                    services.AddEFCoreRespository();
                    services.AddSingleton(redis);
                    services.AddSingleton<CSRedisClientFactory>();
                    services.AddTransient<TestSubscriber>();
                })
                .Build();
            // Set before starting, so the container is already in place when CAP begins delivering
            // to subscribers.
            IocManager.Container = _host.Services.GetAutofacRoot();
            await _host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            // Stops the host before disposing the gateway it was configured against.
            await _host.StopAsync();
            Gateway.Dispose();
        }

        /// <summary>
        /// Stands MariaDB in for the tenant's SQL Server database, from the tenant's own connection string.
        /// </summary>
        public static Action<IServiceCollection> TenantDb(Guid orgId)
        {
            var conn = AppConst.SQLServerConnectionString(orgId);
            // The returned action registers options built from this connection string as a
            // singleton in the tenant scope's services.
            return services => services.AddSingleton(new DbContextOptionsBuilder<EfCoreDbContext>().UseMySql(conn, ServerVersion.AutoDetect(conn)).Options);
        }

        public static void InTenant(Action<ILifetimeScope> exec)
        {
            // Drops the tenant id handed to the callback, since callers here only need the scope.
            TenantLifetimeScopeBuilder.Build(OrgId, (scope, _) => exec(scope), TenantDb(OrgId));
        }

        public static Task InTenantAsync(Func<ILifetimeScope, Task> exec)
        {
            return TenantLifetimeScopeBuilder.BuildAsync(OrgId, (scope, _) => exec(scope), TenantDb(OrgId));
        }

        public static List<T> Query<T>(string db, string sql, object param = null)
        {
            // Opens a new connection per call, closed by using; db is appended to the MySql
            // prefix.
            using var conn = new MySqlConnection(MySql + db);
            return conn.Query<T>(sql, param).ToList();
        }

        public static int Exec(string db, string sql, object param = null)
        {
            using var conn = new MySqlConnection(MySql + db);
            // Returns the number of rows affected.
            return conn.Execute(sql, param);
        }

        private static void Seed()
        {
            // Deletes before inserting so each run starts from the same rows. Pay logs, refund
            // logs and job logs are not cleared, which is why tests use unique order numbers or
            // clear the job logs themselves. Both stores belong to OrgId.
            Exec("backend_platform", @"DELETE FROM u_org_store; DELETE FROM u_org_employee; DELETE FROM sys_job; DELETE FROM u_org_job_rel; DELETE FROM tb_sys_config_param;
INSERT INTO u_org_store (id, org_id) VALUES (1, @OrgId), (2, @OrgId);
INSERT INTO u_org_employee (org_id, login_name, pass_word, is_backend, status) VALUES (@OrgId, 'backend-admin', 'secret', 1, 1);
INSERT INTO tb_sys_config_param (config_key, config_value) VALUES ('scope_probe', 'platform'), ('wx_template_msg_业务变更通知', 'TPL-BIZ');",
                new { OrgId = OrgId.ToString() });
            // Each job is enabled and bound to both tenants, so every job run covers OrgId and
            // BrokenOrgId.
            for (var i = 0; i < Jobs.Length; i++)
            {
                Exec("backend_platform", @"INSERT INTO sys_job (id, name, class_full_name, is_enabled) VALUES (@id, @name, @cls, 1);
INSERT INTO u_org_job_rel (org_id, sys_job_id) VALUES (@OrgId, @id), (@BrokenOrgId, @id);",
                    new { id = i + 1, name = Jobs[i].Name, cls = Jobs[i].FullName, OrgId = OrgId.ToString(), BrokenOrgId = BrokenOrgId.ToString() });
            }
            // Through the rel table, POS 7, 8 and 9 map to T-POS7, T-POS8 and T-POS9. T-POS9
            // belongs to pay app 3 (merchant M003), store 2's pay app 2 is disabled, and T-H5 is
            // the only terminal with channel 0.
            Exec("backend_tenant", @"DELETE FROM tb_sys_config_param; DELETE FROM tb_sto_store; DELETE FROM tb_sto_pos; DELETE FROM tb_sto_pay_base; DELETE FROM tb_sto_pay_terminal;
DELETE FROM tb_sto_pay_teriminal_pos_rel; DELETE FROM tb_sto_whse_sku_stock1; DELETE FROM tb_mkt_base; DELETE FROM tb_mkt_book_fair;
INSERT INTO tb_sys_config_param (config_key, config_value) VALUES ('scope_probe', 'tenant'), ('cfg_obj', '{""a"":7,""b"":""x""}'), ('cfg_list', '[{""a"":1},{""a"":2}]');
INSERT INTO tb_sto_store (id) VALUES (1), (2);
INSERT INTO tb_sto_pos (id, store_id, no) VALUES (7, 1, '0007'), (8, 1, '0008'), (9, 1, '0009');
INSERT INTO tb_sto_pay_base (id, store_id, app_id, app_key, source_no, is_enabled) VALUES (1, 1, 'app-1', 'key-1', 'S1', 1), (2, 2, 'app-2', 'key-2', 'S2', 0), (3, 1, 'app-3', 'key-3', 'S3', 1);
INSERT INTO tb_sto_pay_terminal (id, store_id, pay_app_id, merchant_code, terminal_code, channel, order_index, is_enabled) VALUES
 (1, 1, 1, 'M001', 'T-DEFAULT', NULL, 0, 1), (2, 1, 1, 'M001', 'T-POS7', NULL, 1, 1), (3, 1, 1, 'M001', 'T-POS8', NULL, 2, 1),
 (4, 1, 1, 'M001', 'T-H5', 0, 3, 1), (5, 2, 2, 'M002', 'T-S2', NULL, 0, 1), (6, 1, 3, 'M003', 'T-POS9', NULL, 4, 1);
INSERT INTO tb_sto_pay_teriminal_pos_rel (pos_id, pay_teriminal_id) VALUES (7, 2), (8, 3), (9, 6);
INSERT INTO tb_sto_whse_sku_stock1 (id, whse_id, area_id, shelf_id, specset, product_id, count) VALUES
 (1, 1, 1, 1, NULL, 100, 10), (2, 1, 1, 1, 'S', 100, 5), (3, 1, 1, 1, NULL, 200, 7);
INSERT INTO tb_mkt_base (id, s_time, e_time, is_enable) VALUES (1, NOW() - INTERVAL 1 HOUR, NOW() + INTERVAL 1 HOUR, 1), (2, NOW() - INTERVAL 1 HOUR, NOW() + INTERVAL 1 HOUR, 0);
INSERT INTO tb_mkt_book_fair (id, store_id, sys_user_id) VALUES (1, 1, 9), (2, 1, 10);");
        }
    }
}
