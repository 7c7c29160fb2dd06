/*
 * Runs a scheduled job once for each tenant linked to an enabled sys_job row whose class_full_name
 * matches this runtime type. Each tenant gets its own task and its own tenant lifetime scope. Both
 * public entry points use one private routine that builds one OrgJobLog per tenant. All logs are
 * bulk-inserted after every task ends.
 */
using Autofac;
using BRIVELIN.Common.Base.Models.Entitys.OperateLog;
using BRIVELIN.Core.Dependency;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BRIVELIN.Common.Base.Job
{
    public class BaseJob
    {


        /// <summary>
        /// Only one delegate runs: if both are given, execInScope wins because it is checked first.
        /// </summary>
        private void InternalRunInLifeTimeScope(Action<ILifetimeScope> execInScope = null, Func<ILifetimeScope, Task> execInScopeAsync = null, Action<IServiceCollection> execBeforeScope = null)
        {
            if (execInScope is null && execInScopeAsync is null)
            {
                throw new ArgumentException("execInScope和execInScopeAsync不能同时为空");
            }
            // This root scope supplies the logger and repository shared by all tenant tasks, and
            // it outlives WaitAll and the bulk insert.
            using (var scope = IocManager.Container.BeginLifetimeScope())
            {
                var logger = scope.Resolve<ILogger<BaseJob>>();
                var j_org_job_rel_repository = scope.Resolve<IRepository<OrgJobLog, long>>();
                // Uses the runtime type, so a subclass's own full name selects which job rows, and
                // so which tenants, this run covers.
                var fullClassName = this.GetType().FullName;
                //查询所有租户
                var org_job_list = j_org_job_rel_repository.SqlQueryAnonymousType(@$"SELECT r.org_id,r.sys_job_id,j.name AS sys_job_name FROM u_org_job_rel r
JOIN sys_job j ON r.sys_job_id=j.id
WHERE j.class_full_name=@class_full_name AND j.is_enabled=1;", new
                {
                    org_id = Guid.Empty,
                    sys_job_id = 0L,
                    sys_job_name = ""
                }, new { class_full_name = this.GetType().FullName });
                // Tasks fill this list in parallel, so every Add is guarded by lockObj.
                var orgJobLogList = new List<OrgJobLog>();
                //多租户循环执行
                var lockObj = new object();
                var task_list = org_job_list.Select(orgJob => Task.Run(async () =>
                {
                    // If the job row has no name, content falls back to the class name, then to an
                    // empty string.
                    var jobLog = new OrgJobLog()
                    {
                        created_date = DateTime.Now,
                        org_id = orgJob.org_id,
                        sys_job_id = orgJob.sys_job_id,
                        content = orgJob.sys_job_name ?? fullClassName ?? "",
                    };
                    //执行任务
                    try
                    {
                        logger.LogInformation(jobLog.content + " - 开始执行...");
                        if (execInScope is not null)
                        {
                            TenantLifetimeScopeBuilder.Build(orgJob.org_id, (scope, _) => execInScope(scope), execBeforeScope);
                        }
                        else if (execInScopeAsync is not null)
                        {
                            await TenantLifetimeScopeBuilder.BuildAsync(orgJob.org_id, (scope, _) => execInScopeAsync(scope), execBeforeScope);
                        }
                        jobLog.content = jobLog.content + " - 已成功执行";
                        // Status 1 records success; the catch block records 99 for failure.
                        jobLog.execute_status = 1;
                        logger.LogInformation(jobLog.content);
                        lock (lockObj)
                        {
                            orgJobLogList.Add(jobLog);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is caught here, so one tenant's failure becomes a logged
                        // status-99 entry instead of faulting WaitAll or stopping other tenants.
                        jobLog.content = jobLog.content + " - 执行出错:" + ex.Message + ex.InnerException?.Message;
                        jobLog.execute_status = 99;
                        lock (lockObj)
                        {
                            orgJobLogList.Add(jobLog);
                        }
                        logger.LogError(ex, "执行Job出错");
                    }
                })).ToList();
                // Blocks until every tenant task ends; with no matching tenants, an empty list
                // reaches InsertBulk.
                Task.WaitAll(task_list.ToArray());
                //释放资源
                task_list.ForEach(t => t.Dispose());
                j_org_job_rel_repository.InsertBulk(orgJobLogList);
            }
        }

        public void RunInLifeTimeScope(Action<ILifetimeScope> execInScope, Action<IServiceCollection> execBeforeScope = null)
        {
            this.InternalRunInLifeTimeScope(execInScope, null, execBeforeScope);
        }

        /// <summary>
        /// All tenant work finishes synchronously before this returns, so the returned task is
        /// already completed.
        /// </summary>
        public Task RunInLifeTimeScopeAsync(Func<ILifetimeScope, Task> execInScope)
        {
            this.InternalRunInLifeTimeScope(null, execInScope);
            return Task.CompletedTask;
        }
    }
}
