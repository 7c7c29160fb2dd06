/*
 * Checks whether a store's stock table already reflects a business change and records that check
 * as change logs; no stock count is changed here. The single-item and single-list overloads wrap
 * their input into one tuple and delegate to the list form. That form sums the requested changes,
 * reloads the affected rows from the store's stock table, and compares change_before_total plus
 * the change with the current total. It writes one log per business number through
 * WriteWhseStockChangeLogs and returns Fail when the totals disagree. The check therefore passes
 * only when the stock rows already include the change.
 */
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.WhseStock;
using BRIVELIN.Common.Base.Models.Entitys.WhseStock;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Domain;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIVELIN.Common.Base.Services.Implement
{
    public class WhseStockManager : IWhseStockManager, IDependency
    {
        /// <summary>
        /// The untyped repository serves raw SQL queries and transactions; the typed one below does
        /// the bulk log insert.
        /// </summary>
        private readonly IRepository _repository;
        private readonly IRepository<WhseStockChangeLog, long> _whseStockChangeLogRepository;

        public WhseStockManager(
            IRepository repository,
            IRepository<WhseStockChangeLog, long> whseStockChangeLogRepository
            )
        {
            _repository = repository;
            _whseStockChangeLogRepository = whseStockChangeLogRepository;
        }

        /// <summary>
        /// 当前仓库库存商品总数量
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="change_product_ids"></param>
        /// <returns></returns>
        public long GetCurrentWhseProductTotalNum(long store_id, IEnumerable<long> change_product_ids)
        {
            // An empty id list returns 0 without querying, which also avoids an empty IN ()
            // clause.
            if (change_product_ids.Any() == false)
            {
                return 0;
            }
            // Sums count across every row of these products in all warehouses, areas and shelves.
            // Duplicate ids are removed, so ids [3,3,9] for store 7 query tb_sto_whse_sku_stock7
            // with IN (3,9), and the double result is truncated to long.
            return (long)_repository.ExecuteSqlScalar<double>($@"SELECT SUM(count) FROM {AppConst.StoreWhseSKUStockTb(store_id)}
WHERE product_id IN ({string.Join(",", change_product_ids.Distinct())})");
        }
        public void WriteWhseStockChangeLogs(List<WhseStockChangeLog> logs, bool is_tran)
        {
            // An empty list writes nothing; with is_tran true the bulk insert runs inside
            // RunInTransaction, otherwise it runs directly.
            if (logs.Any())
            {
                if (is_tran)
                {
                    _repository.RunInTransaction(() =>
                    {
                        _whseStockChangeLogRepository.InsertBulk(logs, true);
                    });
                }
                else
                {
                    _whseStockChangeLogRepository.InsertBulk(logs, true);
                }
            }
        }

        public CallResult CheckBizChangeWhseStockResult(long store_id,
            long change_before_total,
            EnumWhseStockChangeSourceBizType source_biz_type,
            string source_biz_no,
            IEnumerable<WhseStockChangeItemDto> changeItemList,
            string remark,
            bool is_trans,
            DateTime? logCreateTime)
        {
            // Wraps the items into one tuple under source_biz_no; ToList materializes the sequence
            // once.
            return CheckBizChangeWhseStockResult(store_id, change_before_total, source_biz_type, new List<Tuple<string, List<WhseStockChangeItemDto>>>() {
                new Tuple<string,List<WhseStockChangeItemDto>>(source_biz_no,changeItemList.ToList())
            }, remark, is_trans, logCreateTime);
        }


        public CallResult CheckBizChangeWhseStockResult(long store_id,
            long change_before_total,
            EnumWhseStockChangeSourceBizType source_biz_type,
            string source_biz_no,
            WhseStockChangeItemDto whse_stock_change_item,
            string remark,
            bool is_trans,
            DateTime? logCreateTime)
        {
            return CheckBizChangeWhseStockResult(store_id, change_before_total, source_biz_type, new List<Tuple<string, List<WhseStockChangeItemDto>>>() {
                new Tuple<string,List<WhseStockChangeItemDto>>(source_biz_no,new List<WhseStockChangeItemDto>(){ whse_stock_change_item})
            }, remark, is_trans, logCreateTime);
        }

        public CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total,
            EnumWhseStockChangeSourceBizType source_biz_type,
            List<Tuple<string, List<WhseStockChangeItemDto>>> change_tuple_item_list,
            string remark, bool is_tran, DateTime? logCreateTime)
        {

            // An empty tuple list returns Ok with no query and no log; a tuple with an empty item
            // list still gets a log.
            if (change_tuple_item_list.Count == 0)
            {
                return CallResult.Ok();
            }
            List<long> productIdList = new List<long>();
            List<long> stockIdList = new List<long>();
            long change_total = 0;//修改总数
            change_tuple_item_list.ForEach(tuple =>
            {
                tuple.Item2.ForEach(item =>
                {
                    // One item can feed both id lists; a positive product_id also decides how the
                    // item is matched later.
                    if (item.product_id > 0)
                    {
                        productIdList.Add(item.product_id);
                    }
                    if (item.id > 0)
                    {
                        stockIdList.Add(item.id);
                    }
                });
                // change_total counts every item's change_num, including items that later match no
                // row.
                change_total += (long)tuple.Item2.Sum(t => t.change_num);
            });

            List<WhseStockDto> whseStockDtoList = new List<WhseStockDto>();
            if (productIdList.Any())
            {
                // Rows come from two queries, one by product and one by stock id. A row matched by
                // both is kept once, so it is counted once in the sum.
                whseStockDtoList.AddRange(_repository.SqlQuery<WhseStockDto>($@"
SELECT id,whse_id,area_id,shelf_id,specset,product_id,count FROM {AppConst.StoreWhseSKUStockTb(store_id)} 
WHERE product_id IN ({string.Join(",", productIdList.Distinct())})"));
            }
            if (stockIdList.Any())
            {
                whseStockDtoList.AddRange(_repository.SqlQuery<WhseStockDto>($@"
SELECT id,whse_id,area_id,shelf_id,specset,product_id,count FROM {AppConst.StoreWhseSKUStockTb(store_id)} 
WHERE id IN ({string.Join(",", stockIdList.Distinct())})"));
            }
            // The sum below covers every fetched row, not only matched ones. For example, with
            // before 100 and items +5 and -2, change_total is 3; rows summing to 103 make
            // is_changed true and the call returns Ok, while rows still at 100 make it false and
            // the call returns Fail. Every log of this call carries that same flag.
            whseStockDtoList = whseStockDtoList.DistinctBy(t => t.id).ToList();
            //检测逻辑值与物理值是否匹配
            bool is_changed = change_before_total + change_total == (long)whseStockDtoList.Sum(t => t.count);
            //plus=before+change
            List<WhseStockChangeLog> insertWhseStockChangeLogList = new List<WhseStockChangeLog>();
            change_tuple_item_list.ForEach(tuple =>
            {
                // after_num is the row's count as just read, so once the change is applied it is
                // the count after the change; both numbers are cast to int.
                List<WhseStockChangeContentItemDto> changeContentItemList = new List<WhseStockChangeContentItemDto>();
                tuple.Item2.ForEach(changeItem =>
                {
                    WhseStockDto whseStockDto = null;
                    // product_id takes precedence over id. Such an item is matched on product,
                    // specset (null treated as empty), warehouse, area and shelf, taking the first
                    // hit; only items without a product_id are matched by stock id.
                    if (changeItem.product_id > 0)
                    {
                        //仓库商品库存记录子项(套餐/商品)
                        whseStockDto = whseStockDtoList.FirstOrDefault(t =>
                        t.product_id == changeItem.product_id &&
                        (t.specset ?? "") == (changeItem.specset ?? "") &&
                        t.whse_id == changeItem.whse_id &&
                        t.area_id == changeItem.area_id &&
                        t.shelf_id == changeItem.shelf_id);
                    }
                    else if (changeItem.id > 0)
                    {
                        //按库存数据修改
                        whseStockDto = whseStockDtoList.FirstOrDefault(t =>
                        t.id == changeItem.id);
                    }
                    if (whseStockDto == null)
                    {
                        // This return leaves only the current item's lambda, so the item is
                        // skipped in the content without stopping the loop.
                        return;
                    }
                    // changeContentItemList is made per tuple, so each log's content holds only
                    // the items of its own business number.
                    changeContentItemList.Add(new WhseStockChangeContentItemDto()
                    {
                        after_num = (int)(whseStockDto.count),
                        change_num = (int)changeItem.change_num,
                        stock_id = whseStockDto.id
                    });
                });
                // Each tuple yields one log, with an empty JSON array as content when none of its
                // items matched; logCreateTime, when given, replaces the current time.
                insertWhseStockChangeLogList.Add(new WhseStockChangeLog()
                {
                    create_time = logCreateTime ?? DateTime.Now,
                    is_changed = is_changed,
                    source_biz_no = tuple.Item1,
                    source_biz_type = source_biz_type,
                    source_biz_name = source_biz_type.ToString(),
                    store_id = store_id,
                    change_content = JsonConvert.SerializeObject(changeContentItemList),
                    remark = remark
                });
            });
            // Logs are written before the result is decided, so a mismatch is still recorded, with
            // is_changed false.
            WriteWhseStockChangeLogs(insertWhseStockChangeLogList, is_tran);//写入变更日志
            if (is_changed == false)
            {
                return CallResult.Fail("系统库存未修改");
            }

            return CallResult.Ok();
        }
    }
}
