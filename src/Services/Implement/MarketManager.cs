/*
 * Answers whether a user is currently running an enabled book fair at a store, using a single
 * count query over the fair table joined to its base record.
 */
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.EntityFrameworkCore.Repositories;

namespace BRIVELIN.Common.Base.Services.Implement;

public class MarketManager : IMarketManager, IDependency
{
    private readonly IRepository _repository;

    public MarketManager(IRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// 获取赶墟进行状态
    /// </summary>
    /// <param name="store_id"></param>
    /// <param name="current_user_id"></param>
    /// <returns></returns>
    public bool GetBookfairIsOnGoing(long store_id, long current_user_id)
    {
        // BETWEEN is inclusive, so a fair counts as ongoing exactly at s_time and at e_time. The
        // fair must also be enabled and belong to this user. Any matching row gives true.
        return _repository.ExecuteSqlScalar<int>(@"SELECT COUNT(1) FROM tb_mkt_book_fair a
JOIN tb_mkt_base b ON a.id=b.id
WHERE a.store_id=@store_id 
AND @now BETWEEN b.s_time AND b.e_time 
AND b.is_enable=1 AND a.sys_user_id=@user_id", new { store_id, now = DateTime.Now, user_id = current_user_id }) > 0;
    }
}
