/*
 * Tests the warehouse stock, configuration, book fair, serial number and operate log managers,
 * plus AppConst, against the seeded tenant and ERP databases and Redis. Each manager is resolved
 * inside a tenant scope, and the rows it writes are read back with direct SQL through
 * TestHost.Query. Business numbers carry a new Guid on every run, so earlier runs' rows never
 * match Assert.Single. The seeded stock holds rows 1 and 2 for product 100 (10 and 5) and row 3
 * for product 200 (7), as the log assertions show, and the stock checks are worked against those
 * numbers.
 */
using Autofac;
using BRIVELIN.Common.Base.Helpers;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.WhseStock;
using BRIVELIN.Common.Base.Models.Entitys.OperateLog;
using BRIVELIN.Common.Base.Models.Entitys.WhseStock;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.EntityFrameworkCore.Repositories;
using CSRedis;
using Xunit;

namespace BRIVELIN.Common.Base.Tests
{
    [Collection("host")]
    public class ManagerTests
    {
        /// <summary>
        /// TestHost.InTenant takes a callback with no result, so the value is captured in a local
        /// and returned after the scope ends.
        /// </summary>
        private static T InTenant<T>(Func<ILifetimeScope, T> exec)
        {
            T result = default;
            TestHost.InTenant(scope => result = exec(scope));
            return result;
        }

        /// <summary>
        /// Reads the stock change logs of one business number straight from the tenant database,
        /// apart from the manager under test.
        /// </summary>
        private static List<(string change_content, bool is_changed)> StockLogs(string bizNo) =>
            TestHost.Query<(string, bool)>("backend_tenant", "SELECT change_content, is_changed FROM tb_whse_stock_change_log WHERE source_biz_no=@bizNo", new { bizNo });

        /// <summary>
        /// Every item sits in warehouse 1, area 1, shelf 1; a nonzero id picks a stock row
        /// directly, as the row-found-twice test shows with product 0 mapping to stock_id 3.
        /// </summary>
        private static WhseStockChangeItemDto Item(long productId, double change, string specset = null, long id = 0) =>
            new WhseStockChangeItemDto { id = id, product_id = productId, whse_id = 1, area_id = 1, shelf_id = 1, specset = specset, change_num = change };

        [Fact]
        public void Current_total_sums_the_stores_stock_of_the_products()
        {
            var totals = InTenant(s => new[] { s.Resolve<IWhseStockManager>().GetCurrentWhseProductTotalNum(1, new long[] { 100, 200, 100 }), s.Resolve<IWhseStockManager>().GetCurrentWhseProductTotalNum(1, new long[0]) });
            // Product 100's rows give 10 + 5 = 15 and product 200's row gives 7, making 22, so the
            // repeated 100 is counted once; an empty product list gives 0 rather than throwing.
            Assert.Equal(new long[] { 22, 0 }, totals);
        }

        [Fact]
        public void Stock_change_check_compares_before_plus_changes_with_the_stock_and_logs_either_way()
        {
            var (okNo, badNo) = ("IN" + Guid.NewGuid(), "IN" + Guid.NewGuid());
            var results = InTenant(s => new[]
            {
                s.Resolve<IWhseStockManager>().CheckBizChangeWhseStockResult(1, 12, default, okNo, new[] { Item(100, 2), Item(100, 1, "S") }),
                s.Resolve<IWhseStockManager>().CheckBizChangeWhseStockResult(1, 15, default, badNo, new[] { Item(100, 2) })
            });
            // 12 + 2 + 1 = 15 equals rows 1 and 2 (10 + 5), so the check passes; the second call
            // gives 15 + 2 = 17 against 15 and fails.
            Assert.True(results[0].Success);
            Assert.Equal("系统库存未修改", results[1].Message);
            // A check writes one log whether it passes or not; only is_changed tells the two
            // apart.
            var ok = Assert.Single(StockLogs(okNo));
            Assert.True(ok.is_changed);
            Assert.Equal("[{\"stock_id\":1,\"change_num\":2,\"after_num\":10},{\"stock_id\":2,\"change_num\":1,\"after_num\":5}]", ok.change_content);
            Assert.False(Assert.Single(StockLogs(badNo)).is_changed);
        }

        [Fact]
        public void Stock_change_logs_hold_their_own_items_and_a_row_found_twice_counts_once()
        {
            var (a, b) = ("OUT" + Guid.NewGuid(), "OUT" + Guid.NewGuid());
            var result = InTenant(s => s.Resolve<IWhseStockManager>().CheckBizChangeWhseStockResult(1, 10, default, new List<Tuple<string, List<WhseStockChangeItemDto>>>
            {
                Tuple.Create(a, new List<WhseStockChangeItemDto> { Item(200, -1) }),
                Tuple.Create(b, new List<WhseStockChangeItemDto> { Item(0, -2, id: 3) })
            }));
            // Both batches hit stock row 3, which is counted once: 10 - 1 - 2 = 7 matches its
            // stock, yet each log keeps only its own change with the row's current after_num of 7.
            Assert.True(result.Success);
            Assert.Equal("[{\"stock_id\":3,\"change_num\":-1,\"after_num\":7}]", Assert.Single(StockLogs(a)).change_content);
            Assert.Equal("[{\"stock_id\":3,\"change_num\":-2,\"after_num\":7}]", Assert.Single(StockLogs(b)).change_content);
        }

        [Fact]
        public void Stock_change_of_one_item_and_written_logs_join_the_callers_transaction()
        {
            var (single, written) = ("ONE" + Guid.NewGuid(), "LOG" + Guid.NewGuid());
            var result = InTenant(s =>
            {
                var manager = s.Resolve<IWhseStockManager>();
                BRIVELIN.Core.Domain.CallResult r = null;
                s.Resolve<IRepository>().RunInTransaction(() =>
                {
                    // 6 + 1 = 7 matches product 200's row. As the test name says, the trailing
                    // false makes both calls join the surrounding RunInTransaction, and their rows
                    // are read back once it has finished.
                    r = manager.CheckBizChangeWhseStockResult(1, 6, default, single, Item(200, 1), "one", false);
                    manager.WriteWhseStockChangeLogs(new List<WhseStockChangeLog> { new WhseStockChangeLog { store_id = 1, source_biz_no = written, change_content = "[]", create_time = DateTime.Now } }, false);
                });
                return r;
            });
            Assert.True(result.Success);
            Assert.Single(StockLogs(single));
            Assert.Single(StockLogs(written));
        }

        [Fact]
        public void Config_values_come_from_redis_first_then_the_database()
        {
            var key = "cfg_" + Guid.NewGuid().ToString("N");
            var values = InTenant(s =>
            {
                var config = s.Resolve<IConfigManager>();
                // A value placed under sys_config_param: in Redis must win, so the database is
                // never consulted for this key.
                s.Resolve<CSRedisClient>().Set("sys_config_param:" + key, "cached");
                // The template objects give only the shape to parse into; the second template is
                // also the value returned when the key is missing.
                return (cached: config.GetConfigValue(key), stored: config.GetConfigValue("scope_probe"),
                    typed: config.GetConfigValue("cfg_obj", new { a = 0, b = "" }), fallback: config.GetConfigValue("missing", new { a = -1, b = "none" }),
                    list: config.GetConfigListValue("cfg_list", new { a = 0 }), empty: config.GetConfigListValue("missing", new { a = 0 }));
            });
            // scope_probe is read from the database of the current tenant, which holds tenant.
            Assert.Equal(("cached", "tenant"), (values.cached, values.stored));
            Assert.Equal((7, "x"), (values.typed.a, values.typed.b));
            Assert.Equal((-1, "none"), (values.fallback.a, values.fallback.b));
            Assert.Equal(new[] { 1, 2 }, values.list.Select(x => x.a));
            // A missing list key gives an empty list, not null.
            Assert.Empty(values.empty);
        }

        [Fact]
        public void Book_fair_is_on_going_only_when_enabled_for_that_store_and_user_now()
        {
            var states = InTenant(s => new[] { 9L, 10L }.Select(user => s.Resolve<IMarketManager>().GetBookfairIsOnGoing(1, user)).Append(s.Resolve<IMarketManager>().GetBookfairIsOnGoing(2, 9)).ToArray());
            // Only user 9 in store 1 has a book fair running; user 10 in store 1 and user 9 in
            // store 2 do not.
            Assert.Equal(new[] { true, false, false }, states);
        }

        [Fact]
        public void Flow_serial_number_counts_up_within_a_second_in_the_tenants_redis()
        {
            var numbers = InTenant(s => new[] { s.Resolve<IOrderManager>().GetFlowSerialNo(), s.Resolve<IOrderManager>().GetFlowSerialNo() });
            Assert.All(numbers, n => Assert.Matches(@"^F\d{12}\d{5}$", n));
            // The check is skipped if the two calls straddle a change of the 12-digit part, since
            // the counter then starts again.
            if (numbers[0][..13] == numbers[1][..13])
            {
                Assert.Equal(long.Parse(numbers[0][13..]) + 1, long.Parse(numbers[1][13..]));
            }
            // The counter lives in Redis database 1, keyed by the 12-digit part of the number.
            Assert.True(new CSRedisClient("127.0.0.1:6379,defaultDatabase=1").Exists("sto_order_flow_serial_no:" + numbers[1][1..13]));
        }

        [Fact]
        public void Operate_logs_are_inserted_on_the_erp_database_and_completed_once()
        {
            var nos = new[] { "WMS" + Guid.NewGuid(), "WMS" + Guid.NewGuid() };
            var single = new ERPOperateLog { source_biz_no = "ONE" + Guid.NewGuid(), store_id = 1, emp_id = 3, emp_name = "li" };
            var completed = InTenant(s =>
            {
                var manager = s.Resolve<IERPOperateLogManager>();
                // After the insert, single.id holds the new row's id, which the completion calls
                // below use.
                manager.InsertOperateLogs(new List<ERPOperateLog> { single });
                manager.InsertOperateLogs(default, 1, (EnumOperateLogSourceBizType)2, nos, 3, "li", "127.0.0.1");
                return new[]
                {
                    manager.OperateLogComplete((EnumOperateLogSourceBizType)2, nos[0], "done"), manager.OperateLogComplete((EnumOperateLogSourceBizType)2, nos[0], "again"),
                    manager.OperateLogComplete(single.id, "done"), manager.OperateLogComplete(single.id, "again")
                };
            });
            // Completing a log a second time matches no open row and returns 0, for both the
            // business-number and the id overloads.
            Assert.Equal(new[] { 1, 0, 1, 0 }, completed);
            var rows = TestHost.Query<(string source_biz_no, string request_content, bool is_complete, string response_content)>("backend_erp",
                "SELECT source_biz_no, request_content, is_complete, response_content FROM erp_operate_log WHERE source_biz_no IN @nos ORDER BY id", new { nos = nos.Append(single.source_biz_no) });
            Assert.Equal(3, rows.Count);
            // Each business number gets its own row, yet each row's request_content holds the
            // whole list serialized as JSON.
            Assert.Equal(System.Text.Json.JsonSerializer.Serialize(nos), rows[1].request_content);
            Assert.Equal(new[] { true, true, false }, rows.Select(r => r.is_complete));
            // The repeat completion with again leaves the first response, done, in place.
            Assert.Equal("done", rows[0].response_content);
        }

        [Fact]
        public void AppConst_names_tables_buckets_and_reads_the_tenants_settings()
        {
            // Store tables take the store id as a suffix; PdtSkuTb gives the shared tb_pdt_sku for
            // 2 and a store table for 5.
            Assert.Equal(("tb_sto_store_product5", "tb_pdt_sku", "tb_sto_product_sku5", "tb_sto_whse_sku_stock5"), (AppConst.ProductTb(5), AppConst.PdtSkuTb(2), AppConst.PdtSkuTb(5), AppConst.StoreWhseSKUStockTb(5)));
            var org = Guid.Parse("ABCDEF00-0000-0000-0000-000000000001");
            // Bucket names carry the tenant Guid in lower case with its dashes.
            Assert.Equal(("erp-pos-abcdef00-0000-0000-0000-000000000001", "erp-d-abcdef00-0000-0000-0000-000000000001"), (AppConst.PosBucketName(org), AppConst.DataBucketName(org)));
            Assert.Equal((TestHost.MySql + "backend_erp", "wx-mall-app"), (AppConst.ERPMySQLConnectionString(TestHost.OrgId), AppConst.MallXCXAppId(TestHost.OrgId)));
            // The lower-case hex of the well-known MD5 of abc.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", AlgorithmHelper.ComputeMD5Hash("abc"));
        }
    }
}
