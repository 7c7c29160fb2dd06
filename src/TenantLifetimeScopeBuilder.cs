/*
 * Builds a one-off Autofac container for a single tenant, runs a callback inside it and disposes
 * it afterwards. The container is filled in order: the caller's registrations, then shared
 * configuration and the CAP publisher from the global IocManager, NLog logging, a SQL Server and a
 * MySQL DbContext using the tenant's connection strings, the EF Core repositories, and a Redis
 * client for that tenant. The store-id overloads first map a store to its tenant through
 * u_org_store and then delegate to the tenant-id versions.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using DotNetCore.CAP;
using BRIVELIN.Autofac.Extensions;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Exceptions;
using BRIVELIN.EntityFrameworkCore.DbContexts;
using BRIVELIN.EntityFrameworkCore.Extensions;
using BRIVELIN.EntityFrameworkCore.Repositories;
using BRIVELIN.Payment;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace BRIVELIN.Common.Base
{
    /// <summary>
    /// 指定租户生命域构造
    /// </summary>
    public static class TenantLifetimeScopeBuilder
    {
        /// <summary>
        /// Both connection strings are checked before anything is registered for the databases, so
        /// a tenant missing either one fails with an exception instead of producing a
        /// half-configured container.
        /// </summary>
        private static void InjectServices(this IServiceCollection services, Guid tenantId)
        {
            var configuration = IocManager.Resolve<IConfiguration>();
            // TryAddSingleton skips registration when the caller already added an IConfiguration
            // or ICapPublisher, so the root instances serve only as defaults.
            services.TryAddSingleton(configuration);
            var publisher = IocManager.Resolve<ICapPublisher>();
            services.TryAddSingleton(publisher);

            //日志记录
            services.AddLogging(loggingBuilder =>
            {
                loggingBuilder.AddNLog();
            });


            ////多租户SQL数据库
            var sqlServerConnStr = AppConst.SQLServerConnectionString(tenantId);
            if (string.IsNullOrEmpty(sqlServerConnStr))
            {
                throw new BRIVELINException($"[{tenantId}]配置不存在：未找到SQLServer连接字符串");
            }
            var erpMySqlConnStr = AppConst.ERPMySQLConnectionString(tenantId);
            if (string.IsNullOrEmpty(erpMySqlConnStr))
            {
                throw new BRIVELINException("配置不存在：未找到ERPMySQL连接字符串");
            }

            //后续数据库
            services.AddDbContext<EfCoreDbContext>(options =>
            {
                options.UseSqlServer(sqlServerConnStr, o =>
                {
                    o.UseCompatibilityLevel(120);//兼容SQLSERVER数据库版本
                }
                );
            },
            ServiceLifetime.Scoped);

            services.AddDbContext<EfCoreOtherDbContext>(options =>
            {
                // AutoDetect asks the MySQL server for its version whenever these options are
                // built, so the database has to be reachable at that point.
                options.UseMySql(erpMySqlConnStr, ServerVersion.AutoDetect(erpMySqlConnStr));
            },
            ServiceLifetime.Scoped);


            ////ef core注入实现类
            services.AddEFCoreRespository();

            // The lambda captures tenantId, so every scope resolving this type gets the factory's
            // client for this tenant rather than a shared one; it is built lazily, once per scope.
            services.AddScoped(provider =>
            {
                var factory = IocManager.Resolve<BRIVELIN.CSRedisCore.CSRedisClientFactory>();
                return factory.GetClient(tenantId);
            });
        }

        /// <summary>
        /// Populate copies the Microsoft registrations into Autofac, and the built container itself
        /// is the returned scope, so disposing it also disposes the DbContexts and other
        /// disposables it created.
        /// </summary>
        private static ILifetimeScope BuildLifetimeScope(IServiceCollection services)
        {
            //先创建基于 IServiceCollection 的 Autofac 容器构建器
            var builder = new ContainerBuilder();

            builder.Populate(services);

            builder.RegisterModule();

            //构建 容器生命周期对象
            return builder.Build();
        }

        /// <summary>
        /// Runs against the repository from the global IocManager, since no tenant container exists
        /// yet; a store id with no row throws.
        /// </summary>
        private static Guid GetTenantIdByStoreId(long storeId)
        {
            var objRepository = IocManager.Resolve<IOpRepository>();

            //根据门店Id查找租户Id
            var anonymObject = objRepository.SqlFirstOrDefaultAnonymousType("SELECT org_id FROM u_org_store WHERE id=@id", new { org_id = Guid.Empty }, new { id = storeId });
            if (anonymObject == null)
            {
                throw new BRIVELINException($"未找到对应的租户信息");
            }

            return anonymObject.org_id;
        }

        public static void Build(long storeId, Action<ILifetimeScope, Guid> execInScope, Action<IServiceCollection>? execBeforeScope = null)
        {

            Build(GetTenantIdByStoreId(storeId), execInScope, execBeforeScope);

        }

        public static async Task BuildAsync(long storeId, Func<ILifetimeScope, Guid, Task> execInScope, Action<IServiceCollection>? execBeforeScope = null)
        {

            await BuildAsync(GetTenantIdByStoreId(storeId), execInScope, execBeforeScope);

        }
        /// <summary>
        /// Caller registrations run first, so the TryAdd calls in InjectServices keep any
        /// configuration or publisher the caller already added.
        /// </summary>
        public static void Build(Guid tenantId, Action<ILifetimeScope, Guid> execInScope, Action<IServiceCollection>? execBeforeScope = null)
        {

            IServiceCollection services = new ServiceCollection();
            if (execBeforeScope != null)
            {
                execBeforeScope(services);
            }
            services.InjectServices(tenantId);

            // Everything resolved from the scope is disposed when execInScope returns, so the
            // callback must not hand out services that are used afterwards.
            using (ILifetimeScope scope = BuildLifetimeScope(services))
            {

                // A null callback still builds and disposes the container, so missing tenant
                // configuration is still reported.
                if (execInScope != null)
                {
                    execInScope(scope, tenantId);
                }
            }
        }

        public static async Task BuildAsync(Guid tenantId, Func<ILifetimeScope, Guid, Task> execInScope, Action<IServiceCollection>? execBeforeScope = null)
        {

            IServiceCollection services = new ServiceCollection();
            execBeforeScope?.Invoke(services);
            services.InjectServices(tenantId);

            // The await sits inside the using block, so the container is disposed only after the
            // returned task completes.
            using (ILifetimeScope scope = BuildLifetimeScope(services))
            {

                if (execInScope != null)
                {
                    await execInScope(scope, tenantId);
                }
            }
        }
    }

}
