/*
 * Builds per-store table names by appending a store id to fixed prefixes, and per-tenant bucket
 * names from an organization Guid. Tenant connection strings and app ids are not built here; they
 * are read from Redis through RedisHelper, each under a key of the form CUSTOMER_{orgId}:…, so
 * every tenant needs its own entries in Redis. All members are static and hold no state, so calls
 * need no particular order.
 */
using BRIVELIN.Core.Extensions;
using System;

namespace BRIVELIN.Common.Base.Models
{
    /// <summary>
    /// APP常量值
    /// </summary>
    public class AppConst
    {
        /// <summary>
        /// 日常手工单作为供应商的id
        /// </summary>
        public const long BL_INNER_SUPPLIER_ID = 5234;

        public const string OPERATER_ORG_ID = "a35fda80-d0d8-11ea-bd46-fa163e979b8d";

        /// <summary>
        /// 门店商品表名
        /// </summary>
        /// <param name="id">门店id</param>
        /// <returns></returns>
        public static string ProductTb(long id)
        {
            // The store id is appended with no separator, so store 12 gives
            // tb_sto_store_product12.
            return $"tb_sto_store_product{id}";
        }

        /// <summary>
        /// 商品SKU表名
        /// </summary>
        /// <param name="id">门店id</param>
        /// <returns></returns>
        public static string PdtSkuTb(long id)
        {
            // Store id 2 alone maps to the shared tb_pdt_sku table; any other id, such as 5, gives
            // tb_sto_product_sku5.
            if (id == 2)
            {
                return "tb_pdt_sku";
            }
            return $"tb_sto_product_sku{id}";
        }

        /// <summary>
        /// 门店的SKU库存表名
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public static string StoreWhseSKUStockTb(long id)
        {
            // WhseStockManager reads and sums stock rows from this table; store 7, for example,
            // gives tb_sto_whse_sku_stock7.
            return $"tb_sto_whse_sku_stock{id}";
        }


        #region 自建租户相关

        /// <summary>
        /// 这个有数据安全性问题，其实每个租户都可以从Cache拿到
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public static string SQLServerConnectionString(Guid orgId)
        {
            return RedisHelper.Get($"CUSTOMER_{orgId}:DB_CONNSTR_SQLSERVER");
        }

        /// <summary>
        /// Uses the same key scheme as the SQL Server reader above, with a trailing 2 on the key
        /// name.
        /// </summary>
        public static string PdtSQLServerConnectionString(Guid orgId)
        {
            return RedisHelper.Get($"CUSTOMER_{orgId}:DB_CONNSTR_SQLSERVER2");
        }

        /// <summary>
        /// The ERP and MALL readers differ only in the key suffix, for both the MySQL and the Redis
        /// connection strings.
        /// </summary>
        public static string ERPMySQLConnectionString(Guid orgId)
        {
            return RedisHelper.Get($"CUSTOMER_{orgId}:DB_CONNSTR_MYSQL:ERP");
        }

        public static string MallMySQLConnectionString(Guid orgId)
        {
            return RedisHelper.Get($"CUSTOMER_{orgId}:DB_CONNSTR_MYSQL:MALL");
        }

        public static string ERPRedisConnectionString(Guid orgId)
        {
            return RedisHelper.Get($"CUSTOMER_{orgId}:REDIS_CONNSTR:ERP");
        }

        public static string MallRedisConnectionString(Guid orgId)
        {
            return RedisHelper.Get($"CUSTOMER_{orgId}:REDIS_CONNSTR:MALL");
        }

        /// <summary>
        /// Pos Bucket名称
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public static string PosBucketName(Guid orgId)
        {
            // The Guid text is lowercased into the name, giving erp-pos- followed by the
            // 36-character hyphenated id.
            return $"erp-pos-{orgId.ToString().ToLower()}";
        }

        /// <summary>
        /// Data Bucket 名称
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public static string DataBucketName(Guid orgId)
        {
            return $"erp-d-{orgId.ToString().ToLower()}";
        }

        /// <summary>
        /// Unlike the connection-string readers, these app id readers use the generic
        /// Get&lt;string&gt; call.
        /// </summary>
        public static string ERPXCXAppId(Guid orgId)
        {
            return RedisHelper.Get<string>($"CUSTOMER_{orgId}:XCX_APP_ID:ERP");
        }

        public static string MallXCXAppId(Guid orgId)
        {
            return RedisHelper.Get<string>($"CUSTOMER_{orgId}:XCX_APP_ID:MALL");
        }

        public static string MPAppId(Guid orgId)
        {
            return RedisHelper.Get<string>($"CUSTOMER_{orgId}:MP_APP_ID");
        }

        #endregion

    }
}
