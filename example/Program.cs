// Wires the library as a back-end service does, then runs one tenant job over the tenants bound to it.
// Start the servers first: bash scripts/services.sh
using Autofac;
using Autofac.Extensions.DependencyInjection;
using BRIVELIN.Autofac.Extensions;
using BRIVELIN.Common.Base.Job;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Entitys.OperateLog;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.CSRedisCore;
using BRIVELIN.EntityFrameworkCore.DbContexts;
using BRIVELIN.EntityFrameworkCore.Extensions;
using BRIVELIN.EntityFrameworkCore.Repositories;
using CapInMemoryQueue;
using CSRedis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

// Autofac replaces the default container, and RegisterModule adds every IDependency implementation
// before the services below.
var host = new HostBuilder()
    .UseServiceProviderFactory(new AutofacServiceProviderFactory(builder => builder.RegisterModule()))
    .ConfigureAppConfiguration(config => config.SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json"))
    .ConfigureLogging((context, logging) => logging.AddConfiguration(context.Configuration.GetSection("Logging")).AddConsole())
    .ConfigureServices((context, services) =>
    {
        var connections = context.Configuration.GetSection("ConnectionStrings");
        services.AddHttpClient();
        services.AddCap(cap =>
        {
            cap.UsePostgreSql(connections["Cap"]);
            // The in-memory queue keeps CAP messages inside this process; only the
            // published-message storage uses PostgreSQL.
            cap.UseInMemoryQueue();
        });
        // AutoDetect connects to the server to read its version, so the platform database must be
        // reachable while services are configured.
        services.AddDbContext<EfCoreDbContext>(options => options.UseMySql(connections["Platform"], ServerVersion.AutoDetect(connections["Platform"])));
        services.AddEFCoreRespository();
        var redis = new CSRedisClient(connections["PlatformRedis"]);
        RedisHelper.Initialization(redis);
        // The client given to RedisHelper is also the one injected, so both write to the same
        // Redis.
        services.AddSingleton(redis);
        services.AddSingleton<CSRedisClientFactory>();
    })
    .Build();
// This must be set after Build and before anything calls IocManager.Resolve, such as the lines
// below and the job.
IocManager.Container = host.Services.GetAutofacRoot();
await host.StartAsync();

// The example tenant: its settings in the platform Redis, and the job bound to it on the platform database.
var tenant = host.Services.GetRequiredService<IConfiguration>().GetSection("ExampleTenant");
var orgId = Guid.Parse(tenant["OrgId"]);
// RedisHelper only works after Initialization above, so these writes must come after the host is
// built.
RedisHelper.Set($"CUSTOMER_{orgId}:DB_CONNSTR_SQLSERVER", tenant["SqlServer"]);
RedisHelper.Set($"CUSTOMER_{orgId}:DB_CONNSTR_MYSQL:ERP", tenant["ErpMySql"]);
RedisHelper.Set($"CUSTOMER_{orgId}:REDIS_CONNSTR:ERP", tenant["ErpRedis"]);
var platform = IocManager.Resolve<IRepository<OrgJobLog, long>>();
const long jobId = 900;
// Deleting first lets the example run again with the same fixed job id. The org id is passed as a
// string.
platform.ExecuteSqlRaw(@"DELETE FROM sys_job WHERE id=@jobId; DELETE FROM u_org_job_rel WHERE sys_job_id=@jobId;
INSERT INTO sys_job (id, name, class_full_name, is_enabled) VALUES (@jobId, 'Example job', @cls, 1);
INSERT INTO u_org_job_rel (org_id, sys_job_id) VALUES (@orgId, @jobId);", new { jobId, cls = typeof(ExampleJob).FullName, orgId = orgId.ToString() });

new ExampleJob().Run();

foreach (var log in platform.SqlQuery<OrgJobLog>("SELECT * FROM u_org_job_log WHERE sys_job_id=@jobId ORDER BY id", new { jobId }))
{
    Console.WriteLine($"u_org_job_log: {log.created_date:yyyy-MM-dd HH:mm:ss} {log.org_id} status={log.execute_status} {log.content}");
}
await host.StopAsync();

public class ExampleJob : BaseTenantJob
{
    public void Run()
    {
        RunInLifeTimeScope((scope, orgId) =>
        {
            var serialNo = scope.Resolve<IOrderManager>().GetFlowSerialNo();
            scope.Resolve<IERPOperateLogManager>().InsertOperateLogs(default, 1, default, new[] { serialNo }, 0, "example", "127.0.0.1");
            Console.WriteLine($"[{orgId}] flow serial number {serialNo}, ERP operate log recorded");
        }, services =>
        {
            // No SQL Server here: the tenant's SQL Server database is stood in for by MariaDB.
            var conn = AppConst.SQLServerConnectionString(Guid.Parse(IocManager.Resolve<IConfiguration>()["ExampleTenant:OrgId"]));
            // AutoDetect connects to the tenant database here, so that server must be up before
            // the scope is built.
            services.AddSingleton(new DbContextOptionsBuilder<EfCoreDbContext>().UseMySql(conn, ServerVersion.AutoDetect(conn)).Options);
        });
    }
}
