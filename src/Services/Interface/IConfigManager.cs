using System.Collections.Generic;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 配置管理
    /// </summary>
    public interface IConfigManager
    {
        string GetConfigValue(string key);

        /// <summary>
        /// anonymousObj lets a caller name an anonymous type as T.
        /// </summary>
        T GetConfigValue<T>(string key, T anonymousObj);

        List<T> GetConfigListValue<T>(string key, T anonymousObj);
    }
}
