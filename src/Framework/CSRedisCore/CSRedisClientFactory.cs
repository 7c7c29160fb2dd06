using BRIVELIN.Common.Base.Models;
using CSRedis;

namespace BRIVELIN.CSRedisCore
{
    /// <summary>
    /// 租户Redis客户端工厂
    /// </summary>
    public class CSRedisClientFactory
    {
        /// <summary>
        /// 每次新建客户端：租户生命域结束时会释放它
        /// </summary>
        public CSRedisClient GetClient(Guid tenantId)
        {
            // Each call builds a new client; nothing in this class caches or disposes it.
            return new CSRedisClient(AppConst.ERPRedisConnectionString(tenantId));
        }
    }
}
