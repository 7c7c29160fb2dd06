/*
 * Runs a job body once for each tenant that has this job class enabled, each in its own tenant
 * lifetime scope, and records one log row per tenant. Both public entry points check their
 * delegates and pass them to InternalRunInLifeTimeScope. That method looks up the tenants, starts
 * a thread-pool task per tenant, waits for all of them and bulk-inserts the collected logs. The
 * tenant tasks run concurrently and share only the log list, which a lock guards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autofac;
using BRIVELIN.Common.Base.Models.Dtos;
using BRIVELIN.Common.Base.Models.Entitys.OperateLog;
using BRIVELIN.Common.Base.Services;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Exceptions;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BRIVELIN.Common.Base.Job
{
	/// <summary>
	/// 定时任务基类:自动切换租户上下文
	/// </summary>
	public class BaseTenantJob
	{
		/// <summary>
		/// 执行租户下的Job任务
		/// </summary>
		/// <param name="execInScope"></param>
		/// <param name="execInScopeAsync"></param>
		/// <param name="execBeforeScope"></param>
		private void InternalRunInLifeTimeScope(Action<ILifetimeScope, Guid> execInScope, Func<ILifetimeScope, Guid, Task> execInScopeAsync, Action<IServiceCollection> execBeforeScope)
		{
			var fullClassName = GetType().FullName;
			if (execInScope == null && execInScopeAsync == null)
			{
				throw new ArgumentException("execInScope和execInScopeAsync不能同时为空");
			}

			using var container = IocManager.Container.BeginLifetimeScope();

			var logger = container.Resolve<ILogger<BaseTenantJob>>();

			var repoOrgJob = container.Resolve<IRepository<OrgJobLog, long>>();

			// Matches sys_job rows by this instance's runtime type name, so a derived job class
			// finds only its own tenant links. The anonymous template gives the shape of the
			// result rows.
			var orgJobDtos = repoOrgJob.SqlQueryAnonymousType(@"SELECT r.org_id,r.sys_job_id,j.name AS sys_job_name FROM u_org_job_rel r
JOIN sys_job j ON r.sys_job_id=j.id
WHERE j.class_full_name=@class_full_name AND j.is_enabled=1;", new
			{
				org_id = Guid.Empty,
				sys_job_id = 0L,
				sys_job_name = ""
			}, new { class_full_name = GetType().FullName });

			var orgJobLogList = new List<OrgJobLog>();

			var lockObj = new object();

			// Every tenant task starts at once, with no limit on parallelism. Each task catches
			// its own exceptions, so one failing tenant does not stop the others or the final log
			// insert.
			var taskList = orgJobDtos.Select(orgJob => Task.Run(async () =>
			{
				var jobLog = new OrgJobLog()
				{
					created_date = DateTime.Now,
					org_id = orgJob.org_id,
					sys_job_id = orgJob.sys_job_id,
					content = (orgJob.sys_job_name ?? fullClassName) + ""
				};

				try
				{
					logger.LogInformation(jobLog.content + " - 开始执行...");

					if (execInScope != null)
					{
						TenantLifetimeScopeBuilder.Build(orgJob.org_id, execInScope, execBeforeScope);
					}
					else if (execInScopeAsync != null)
					{
						await TenantLifetimeScopeBuilder.BuildAsync(orgJob.org_id, execInScopeAsync, execBeforeScope);
					}
					else
					{
						throw new BRIVELINException("未传递TenantBuilder.Build参数");
					}

					jobLog.content = jobLog.content + " - 已成功执行";
					// execute_status is 1 on success and 99 on failure.
					jobLog.execute_status = 1;
					logger.LogInformation(jobLog.content);

					lock (lockObj)
					{
						orgJobLogList.Add(jobLog);
					}
				}
				catch (Exception ex)
				{
					jobLog.content = jobLog.content + " - 执行出错:" + ex.Message + ex.InnerException?.Message;
					jobLog.execute_status = 99;
					lock (lockObj)
					{
						orgJobLogList.Add(jobLog);
					}
					logger.LogError(ex, "执行Job出错");
				}
			})).ToList();

			// Blocks the calling thread until every tenant has finished; all logs are then written
			// in one bulk insert.
			Task.WaitAll(taskList.ToArray());

			taskList.ForEach(t => t.Dispose());

			repoOrgJob.InsertBulk(orgJobLogList, true);
		}

		/// <summary>	
		/// 执行租户下的Job任务
		/// </summary>
		/// <param name="execInScope"></param>
		/// <param name="execBeforeScope"></param>
		public void RunInLifeTimeScope(Action<ILifetimeScope, Guid> execInScope, Action<IServiceCollection> execBeforeScope = null)
		{
			// An async lambda passed as an Action returns at its first await, so the tenant would
			// be logged as succeeded before its work ended. Such delegates are rejected by
			// checking the delegate's method for AsyncStateMachineAttribute.
			if (execInScope != null && execInScope.Method.IsDefined(typeof(AsyncStateMachineAttribute), false))
			{
				throw new BRIVELINException("execInScope不支持执行异步Action");
			}

			if (execBeforeScope != null && execBeforeScope.Method.IsDefined(typeof(AsyncStateMachineAttribute), false))
			{
				throw new BRIVELINException("execBeforeScope不支持执行异步Action");
			}

			InternalRunInLifeTimeScope(execInScope, null, execBeforeScope);
		}

		/// <summary>	
		/// 执行租户下的Job任务
		/// </summary>
		/// <param name="execInScope"></param>
		/// <param name="execBeforeScope"></param>
		public Task RunInLifeTimeScopeAsync(Func<ILifetimeScope, Guid, Task> execInScope, Action<IServiceCollection> execBeforeScope = null)
		{
			// All tenant work is waited on synchronously inside the internal call. The caller
			// stays blocked until it ends, and the returned task is already complete.
			InternalRunInLifeTimeScope(null, execInScope, execBeforeScope);

			return Task.CompletedTask;
		}
	}
}
