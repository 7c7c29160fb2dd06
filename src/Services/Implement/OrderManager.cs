/*
 * Generates flow serial numbers from a Redis counter keyed by the current second, so numbers are
 * unique within each second while the keys live.
 */
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;

namespace BRIVELIN.Common.Base.Services.Implement;

public class OrderManager : IOrderManager, IDependency
{
    private readonly CSRedis.CSRedisClient _redisClient;

    public OrderManager(CSRedis.CSRedisClient redisClient)
    {
        _redisClient = redisClient;
    }

    /// <summary>
    /// 获取流水二期流水号
    /// </summary>
    /// <returns></returns>
    public string GetFlowSerialNo()
    {
        var now = DateTime.Now;
        var nowStr = now.ToString("yyMMddHHmmss");
        //key规则  sto_order_flow_serial_no:yyMMddHHmmss
        string key = $"sto_order_flow_serial_no:" + nowStr;
        //使用redis原子操作，1分钟秒自动定期key,redis 递增键值
        long increment = _redisClient.IncrBy(key, 1);
        //自动超时时间设定
        _redisClient.Expire(key, TimeSpan.FromMinutes(1));
        // The result is F, 12 time digits and the counter padded to 5 digits. The third call in a
        // second ends in 00003, and counts above 99999 make the number longer, since PadLeft never
        // truncates.
        return "F" + nowStr + increment.ToString().PadLeft(5, '0');
    }
}
