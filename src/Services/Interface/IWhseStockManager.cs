using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.WhseStock;
using BRIVELIN.Common.Base.Models.Entitys.WhseStock;
using BRIVELIN.Core.Domain;
using System;
using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 仓库库存管理类
    /// </summary>
    public interface IWhseStockManager
    {
        /// <summary>
        /// 获取当前仓库商品SKU总数量
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="change_product_ids"></param>
        /// <returns></returns>
        public long GetCurrentWhseProductTotalNum(long store_id, IEnumerable<long> change_product_ids);


        /// <summary>
        /// Overload for a list of items under one business number.
        /// </summary>
        CallResult CheckBizChangeWhseStockResult(long store_id,
            long change_before_total,
            EnumWhseStockChangeSourceBizType source_biz_type,
            string source_biz_no,
            IEnumerable<WhseStockChangeItemDto> changeItemList,
            string remark,
            bool is_trans,
            DateTime? logCreateTime);

        /// <summary>
        /// Overload for a single item under one business number.
        /// </summary>
        CallResult CheckBizChangeWhseStockResult(long store_id,
            long change_before_total,
            EnumWhseStockChangeSourceBizType source_biz_type,
            string source_biz_no,
            WhseStockChangeItemDto whse_stock_change_item,
            string remark,
            bool is_trans,
            DateTime? logCreateTime);

        /// <summary>
        /// 校验业务变更库存
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="change_before_total">修改前累计总数</param>
        /// <param name="source_biz_type"></param>
        /// <param name="change_tuple_item_list">Item1=source_biz_no,Item2=变更的SKU列表</param>
        /// <param name="remark"></param>
        /// <param name="is_tran"></param>
        /// <param name="logCreateTime"></param>
        /// <returns></returns>
        CallResult CheckBizChangeWhseStockResult(long store_id,
            long change_before_total,
            EnumWhseStockChangeSourceBizType source_biz_type,
            List<Tuple<string, List<WhseStockChangeItemDto>>> change_tuple_item_list,
            string remark,
            bool is_tran,
            DateTime? logCreateTime);

        /// <summary>
        /// 写入变更日志
        /// </summary>
        /// <param name="logs"></param>
        public void WriteWhseStockChangeLogs(List<WhseStockChangeLog> logs, bool is_tran);

    }
}
