/*
 * Records operation logs for business documents in erp_operate_log and later marks them complete.
 * Callers either insert ready-made rows, or let the second InsertOperateLogs build one open row
 * per business number. A later OperateLogComplete call, keyed by number and type or by row id,
 * then sets the completion flag, the response and the timestamps. Rows only move from is_complete
 * 0 to 1, and only open rows are updated, so completion is expected to follow insertion.
 */
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Entitys.OperateLog;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Extensions;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Newtonsoft.Json;

namespace BRIVELIN.Common.Base.Services.Implement
{
    public class ERPOperateLogManager : IERPOperateLogManager, IDependency
    {
        private readonly IOtherRepository<ERPOperateLog, long> _operateLogRepository;

        public ERPOperateLogManager(IOtherRepository<ERPOperateLog, long> operateLogRepository)
        {
            _operateLogRepository = operateLogRepository;
        }

        /// <summary>
        /// 插入操作日志列表
        /// </summary>
        /// <param name="operateLogList">操作日志列表</param>
        public void InsertOperateLogs(List<ERPOperateLog> operateLogList)
        {
            // The list is passed through unchanged, so the caller must set every column on each
            // row, including the flags and times.
            _operateLogRepository.InsertBulk(operateLogList);
        }

        /// <summary>
        /// 插入操作日志列表
        /// </summary>
        /// <param name="moduleType">操作日志模块类型</param>
        /// <param name="storeId">门店标识</param>
        /// <param name="sourceBizType">来源业务类型</param>
        /// <param name="sourceBizNos">来源业务wms单号列表 默认JSON数组格式</param>
        /// <param name="curEmpId">当前操作员标识</param>
        /// <param name="curEmpName">当前操作员姓名</param>
        /// <param name="ip">客户端IP</param>
        public void InsertOperateLogs(EnumOperateLogModuleType moduleType, long storeId, EnumOperateLogSourceBizType sourceBizType, string[] sourceBizNos, long curEmpId, string curEmpName, string ip)
        {
            // Read once so that every row from this call carries the same create_time.
            var now = DateTime.Now;
            // Each number gets its own row, and every row starts open. request_content on each row
            // holds the whole number array as JSON, not just that row's number. source_biz_name is
            // the enum member's name. An empty array gives an empty list.
            var operateLogs = sourceBizNos.Select(no => new ERPOperateLog
            {
                module_type = moduleType,
                source_biz_type = sourceBizType,
                create_time = now,
                emp_id = curEmpId,
                emp_name = curEmpName,
                is_complete = false,
                request_content = JsonConvert.SerializeObject(sourceBizNos),
                source_biz_no = no,
                source_ip = ip,
                store_id = storeId,
                source_biz_name = sourceBizType.ToString()
            }).ToList();
            _operateLogRepository.InsertBulk(operateLogs);
        }

        /// <summary>
        /// 操作日志完成
        /// </summary>
        /// <param name="sourceBizType">来源业务类型</param>
        /// <param name="sourceBizNo">来源业务wms单号</param>
        /// <param name="responseContent">响应数据</param>
        /// <returns>更新数量</returns>
        public int OperateLogComplete(EnumOperateLogSourceBizType sourceBizType, string sourceBizNo, string responseContent)
        {
            var now = DateTime.Now;
            // Updates every still-open row with this number and type, and returns how many rows
            // changed. Rows that are already complete are left alone, so a second call returns 0
            // and keeps the first response. The enum is sent as its integer through ToInt to match
            // the stored column.
            return _operateLogRepository.ExecuteSqlRaw(@"UPDATE erp_operate_log 
            SET is_complete=1,response_content = @response_content, complete_time = @now, update_time = @now 
            WHERE source_biz_no = @source_biz_no AND source_biz_type=@source_biz_type AND is_complete=0",
            new { source_biz_no = sourceBizNo, source_biz_type = sourceBizType.ToInt(), response_content = responseContent, now });
        }

        /// <summary>
        /// 操作日志完成
        /// </summary>
        /// <param name="id">主键</param>
        /// <param name="responseContent">响应数据</param>
        /// <returns>更新数量</returns>
        public int OperateLogComplete(long id, string responseContent)
        {
            var now = DateTime.Now;
            // The same update, keyed by primary key. It returns 1 when the row was open, and 0
            // when the row is missing or already complete.
            return _operateLogRepository.ExecuteSqlRaw(@"UPDATE erp_operate_log 
            SET is_complete=1,response_content = @response_content, complete_time = @now, update_time = @now 
            WHERE id=@id AND is_complete=0",
            new { id, response_content = responseContent, now });
        }
    }
}
