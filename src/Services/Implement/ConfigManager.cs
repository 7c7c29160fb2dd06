/*
 * Reads system configuration values by key, first from Redis under "sys_config_param:{key}" and
 * otherwise from the tb_sys_config_param table, and can parse the text as JSON into a single
 * object or a list. The two typed overloads both build on the string lookup and treat an empty
 * value as absent.
 */
using CSRedis;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 配置管理
    /// </summary>
    public class ConfigManager : IConfigManager, IDependency
    {
        private readonly IRepository _repository;
        private readonly CSRedis.CSRedisClient _redisClient;
        public ConfigManager(IRepository repository, CSRedis.CSRedisClient redisClient)
        {
            _repository = repository;
            _redisClient = redisClient;
        }

        public string GetConfigValue(string key)
        {
            var hkey = "sys_config_param:" + key;
            var val = _redisClient.Get(hkey);
            if (string.IsNullOrEmpty(val))//缓存部分从缓存读取，否则从数据库查询，这样考虑有利于及时生效，避免数据库不断发送查询
            {
                // Yields null when no row matches, which the typed overloads treat as absent.
                val = _repository.ExecuteSqlScalar<string>("SELECT config_value FROM tb_sys_config_param WHERE config_key=@config_key", new { config_key = key });
            }
            return val;
        }

        /// <summary>
        /// anonymousObj serves as both the shape for Json.NET and the fallback: on a missing or
        /// empty value the same instance is returned.
        /// </summary>
        public T GetConfigValue<T>(string key, T anonymousObj)
        {
            var valueStr = GetConfigValue(key);
            if (string.IsNullOrEmpty(valueStr))
            {
                return anonymousObj;
            }
            var value = JsonConvert.DeserializeAnonymousType(valueStr, anonymousObj);

            return value;
        }

        /// <summary>
        /// A missing or empty value gives a new empty list rather than null; otherwise the text
        /// must be a JSON array.
        /// </summary>
        public List<T> GetConfigListValue<T>(string key, T anonymousObj)
        {
            var valueStr = GetConfigValue(key);
            if (string.IsNullOrEmpty(valueStr))
            {
                return new List<T>();
            }
            var value = JsonConvert.DeserializeObject<List<T>>(valueStr);

            return value;
        }
    }
}
