namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 营销管理
    /// </summary>
    public interface IMarketManager
    {
        /// <summary>
        /// Parameters use snake_case, unlike other managers' camelCase ids.
        /// </summary>
        bool GetBookfairIsOnGoing(long store_id, long current_user_id);
    }
}
