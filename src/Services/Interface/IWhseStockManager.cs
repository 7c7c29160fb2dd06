using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.WhseStock;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Domain;
using System;
using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 仓库库存管理类
    /// Stock contract for stores: reads current totals and applies signed quantity changes tied to
    /// a source business document. A positive quantity adds stock and a negative one removes it,
    /// and a change that leaves stock at zero is treated as normal and still logged. Each change
    /// overload takes change_before_total, the caller's view of the total before the change,
    /// alongside the items. With is_trans true the method opens its own transaction; pass false
    /// when the caller already holds one. logCreateTime overrides the log timestamp, for example
    /// when replaying a past document.
    /// </summary>
    public interface IWhseStockManager : IDependency
    {
        #region 入库

        /// <summary>
        /// 获取门店某些商品当前总库存
        /// 获取当前仓库商品SKU总数量
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="product_ids"></param>
        /// <returns></returns>
        long GetCurrentWhseProductTotalNum(long store_id, IEnumerable<long> product_ids);

        /// <summary>
        /// 库存变动(用于方法内部自动获取门店商品)
        /// <para>加库存传入正整数，减库存传入负整数(0库存算正常也记录流水)</para>
        /// </summary>
        /// <param name="store_id">操作门店</param>
        /// <param name="source_biz_type">来源类型</param>
        /// <param name="source_biz_no">来源单据号</param>
        /// <param name="whse_stock_change_item_list">操作明细列表</param>
        /// <param name="remark">备注</param>
        /// <param name="is_trans">是否自动事务</param>
        /// <param name="logCreateTime">指定流水创建时间</param>
        /// <returns></returns>
        CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, string source_biz_no, IEnumerable<WhseStockChangeItemDto> whse_stock_change_item_list, string remark = null, bool is_trans = true, DateTime? logCreateTime = null);

        /// <summary>
        /// 库存变动(用于方法内部自动获取门店商品)
        /// <para>加库存传入正整数，减库存传入负整数(0库存算正常也记录流水)</para>
        /// </summary>
        /// <param name="store_id">操作门店</param>
        /// <param name="source_biz_type">来源类型</param>
        /// <param name="source_biz_no">来源单据号</param>
        /// <param name="whse_stock_change_item">操作明细</param>
        /// <param name="remark">备注</param>
        /// <param name="is_trans">是否自动事务</param>
        /// <param name="logCreateTime">指定流水创建时间</param>
        /// <returns></returns>
        CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, string source_biz_no, WhseStockChangeItemDto whse_stock_change_item, string remark = null, bool is_trans = true, DateTime? logCreateTime = null);

        
        /// <summary>
        /// 库存变动(用于方法内部自动获取门店商品)
        /// <para>加库存传入正整数，减库存传入负整数(0库存算正常也记录流水)</para>
        /// </summary>
        /// <param name="store_id">操作门店</param>
        /// <param name="source_biz_type">来源类型</param>
        /// <param name="change_tuple_item_list">来源单据号和操作明细组合集合</param>
        /// <param name="remark">备注</param>
        /// <param name="is_trans">是否自动事务</param>
        /// <param name="logCreateTime">指定流水创建时间</param>
        /// <returns></returns>
        CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, List<Tuple<string, List<WhseStockChangeItemDto>>> change_tuple_item_list, string remark = null, bool is_trans = true, DateTime? logCreateTime = null);

        /// <summary>
        /// 写入变更日志
        /// Writes prepared change-log entities directly, without recomputing stock; is_tran
        /// defaults to true, so callers already inside a transaction should pass false to avoid
        /// nesting.
        /// </summary>
        void WriteWhseStockChangeLogs(List<Models.Entitys.WhseStock.WhseStockChangeLog> logList, bool is_tran = true);

        #endregion

    }

}
