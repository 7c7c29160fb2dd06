using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Entitys.OperateLog;
using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// ERP操作日志管理
    /// </summary>
    public interface IERPOperateLogManager
    {
        void InsertOperateLogs(List<ERPOperateLog> operateLogList);

        /// <summary>
        /// Program calls this with default module and source types, store 1, employee 0 and one
        /// serial number.
        /// </summary>
        void InsertOperateLogs(EnumOperateLogModuleType moduleType, long storeId, EnumOperateLogSourceBizType sourceBizType, string[] sourceBizNos, long curEmpId, string curEmpName, string ip);

        int OperateLogComplete(EnumOperateLogSourceBizType sourceBizType, string sourceBizNo, string responseContent);

        /// <summary>
        /// This overload finds the log by id, not by source type and number.
        /// </summary>
        int OperateLogComplete(long id, string responseContent);
    }
}
