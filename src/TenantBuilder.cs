/*
 * Builds a short-lived Autofac container for one tenant and runs a callback inside it. Build and
 * BuildAsync first apply the caller's registrations, then InjectServices copies the shared
 * configuration and CAP publisher from IocManager. It then reads the tenant's SQL Server, MySQL
 * and Redis connection strings from Redis and registers two EF Core contexts and a scoped
 * CSRedisClient. The container is disposed once the callback returns or its task completes.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CSRedis;
using DotNetCore.CAP;
using BRIVELIN.Autofac.Extensions;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Core.Domain;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Exceptions;
using BRIVELIN.EntityFrameworkCore.DbContexts;
using BRIVELIN.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using NLog.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace BRIVELIN.Common.Base
{
    internal static class TenantBuilder
    {
        /// <summary>
        /// 注入必要服务
        /// </summary>
        /// <param name="services"></param>
        /// <param name="tenantId"></param>
        private static void InjectServices(this IServiceCollection services, Guid tenantId)
        {
            var configuration = IocManager.Resolve<IConfiguration>();
            // Re-registering the application-wide instance lets tenant services resolve the same
            // configuration object; TryAdd keeps any registration the caller already made.
            services.TryAddSingleton(configuration);

            var capPublisher = IocManager.Resolve<ICapPublisher>();
            services.TryAddSingleton(capPublisher);

            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.AddNLog();
            });

            //db
            var sqlServerConnStr = RedisHelper.Get(AppConst.SQLServerConnectionString(tenantId));
            // A missing SQL Server or MySQL string aborts the build before any container exists;
            // the Redis string below is not checked and is passed on as read.
            if (string.IsNullOrEmpty(sqlServerConnStr))
            {
                throw new BRIVELINException("配置不存在：未找到SQLServer连接字符串", EnumStateCode._系统错误);
            }

            var erpMySqlConnStr = RedisHelper.Get(AppConst.ERPMySQLConnectionString(tenantId));
            if (string.IsNullOrEmpty(erpMySqlConnStr))
            {
                throw new BRIVELINException("配置不存在：未找到ERPMySQL连接字符串", EnumStateCode._系统错误);
            }

            services.AddDbContext<EfCoreDbContext>(options =>
            {
                options.UseSqlServer(sqlServerConnStr, o =>
                {
                    // Sets the database compatibility level the provider generates SQL for, so
                    // constructs that need a higher level are not emitted.
                    o.UseCompatibilityLevel(120);
                });
            });

            services.AddDbContext<EfCoreOtherDbContext>(options =>
            {
                // AutoDetect connects to the MySQL server to read its version when the context
                // options are built, not here at registration.
                options.UseMySql(erpMySqlConnStr, ServerVersion.AutoDetect(erpMySqlConnStr));
            });

            services.AddEFCoreRespository();

            //redis
            var redisConnStr = RedisHelper.Get(AppConst.ERPRedisConnectionString(tenantId));
            // Scoped, so each lifetime scope that resolves it gets its own client built from the
            // captured connection string.
            services.AddScoped(provider => new CSRedisClient(redisConnStr));
        }

        /// <summary>
        /// 创建容器
        /// </summary>
        /// <param name="services"></param>
        /// <returns></returns>
        private static ILifetimeScope BuildLifetimeScope(IServiceCollection services)
        {
            var builder = new ContainerBuilder();
            builder.Populate(services);

            builder.RegisterModule();

            // The built container is itself the returned lifetime scope, and disposing it disposes
            // the tenant's components.
            return builder.Build();
        }

        /// <summary>
        /// execBeforeScope runs first, so its registrations take precedence over the TryAdd ones in
        /// InjectServices.
        /// </summary>
        internal static void Build(Guid tenantId, Action<ILifetimeScope, Guid> execInScope, Action<IServiceCollection> execBeforeScope = null)
        {
            var services = new ServiceCollection();

            execBeforeScope?.Invoke(services);

            services.InjectServices(tenantId);

            // The using block disposes the container even when execInScope throws; a null
            // execInScope just builds and disposes it.
            using (var scope = BuildLifetimeScope(services))
            {
                execInScope?.Invoke(scope, tenantId);
            }
        }

        internal static async Task BuildAsync(Guid tenantId, Func<ILifetimeScope, Guid, Task> execInScope, Action<IServiceCollection> execBeforeScope = null)
        {
            var services = new ServiceCollection();

            execBeforeScope?.Invoke(services);

            services.InjectServices(tenantId);

            using var scope = BuildLifetimeScope(services);
            // A null callback awaits a completed task, and the scope stays alive until the awaited
            // task finishes.
            await (execInScope?.Invoke(scope, tenantId) ?? Task.CompletedTask);
        }
    }
}
