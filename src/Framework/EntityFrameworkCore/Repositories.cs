using BRIVELIN.Core.Entity;
using BRIVELIN.EntityFrameworkCore.DbContexts;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Linq.Expressions;

namespace BRIVELIN.EntityFrameworkCore.Repositories
{
    /// <summary>
    /// SQL仓储：原生SQL在上下文的连接与事务上执行
    /// </summary>
    public interface IRepository
    {
        DataTable SqlQuery(string sql, object param = null);

        List<T> SqlQuery<T>(string sql, object param = null);

        T ExecuteSqlScalar<T>(string sql, object param = null);

        int ExecuteSqlRaw(string sql, object param = null);

        void RunInTransaction(Action action);

        List<T> SqlQueryAnonymousType<T>(string sql, T anonymousObj, object param = null);

        T SqlFirstOrDefaultAnonymousType<T>(string sql, T anonymousObj, object param = null);
    }

    /// <summary>
    /// 实体仓储(主数据库)：默认立即保存，调用方可马上读取新id
    /// </summary>
    public interface IRepository<TEntity, TKey> : IRepository where TEntity : EntityBase
    {
        void Insert(TEntity entity, bool autoSave = true);

        Task InsertAsync(TEntity entity, bool autoSave = true);

        Task UpdateAsync(TEntity entity, bool autoSave = true);

        void InsertBulk(IEnumerable<TEntity> entities, bool autoSave = true);

        bool Exist(Expression<Func<TEntity, bool>> predicate);

        Task<bool> ExistAsync(Expression<Func<TEntity, bool>> predicate);

        IQueryable<TEntity> AsTracking();

        IQueryable<TEntity> AsNoTracking();
    }

    /// <summary>
    /// 实体仓储(ERP MySQL数据库)
    /// </summary>
    public interface IOtherRepository<TEntity, TKey> : IRepository<TEntity, TKey> where TEntity : EntityBase
    {
    }

    /// <summary>
    /// 平台数据库查询
    /// </summary>
    public interface IOpRepository : IRepository
    {
    }

    public class SqlRepository<TContext> : IRepository where TContext : DbContext
    {
        protected readonly TContext _dbContext;

        public SqlRepository(TContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Dapper opens a closed connection for the call and closes it again. A connection the
        /// context already opened stays open.
        /// </summary>
        private IDbConnection Connection => _dbContext.Database.GetDbConnection();

        /// <summary>
        /// This is null outside a context transaction. Passing it makes raw SQL join a transaction
        /// begun by RunInTransaction or by other code on the same context.
        /// </summary>
        private IDbTransaction Transaction => _dbContext.Database.CurrentTransaction?.GetDbTransaction();

        public DataTable SqlQuery(string sql, object param = null)
        {
            var dataTable = new DataTable();
            using (var reader = Connection.ExecuteReader(sql, param, Transaction))
            {
                dataTable.Load(reader);
            }
            return dataTable;
        }

        public List<T> SqlQuery<T>(string sql, object param = null)
        {
            // The results are buffered and copied to a list; no rows gives an empty list.
            return Connection.Query<T>(sql, param, Transaction).ToList();
        }

        public T ExecuteSqlScalar<T>(string sql, object param = null)
        {
            // A null or DBNull result gives default(T), e.g. 0 for int.
            return Connection.ExecuteScalar<T>(sql, param, Transaction);
        }

        public int ExecuteSqlRaw(string sql, object param = null)
        {
            // Returns the affected-row count reported by the provider for the whole batch.
            return Connection.Execute(sql, param, Transaction);
        }

        /// <summary>
        /// If action throws, Commit is skipped and disposing rolls back. EF Core throws if the
        /// context already has a transaction open, so calls cannot be nested.
        /// </summary>
        public void RunInTransaction(Action action)
        {
            using var transaction = _dbContext.Database.BeginTransaction();
            action();
            transaction.Commit();
        }

        /// <summary>
        /// 按列名把每行转成匿名对象的类型
        /// </summary>
        public List<T> SqlQueryAnonymousType<T>(string sql, T anonymousObj, object param = null)
        {
            // Each Dapper row is read as a column-name dictionary and mapped onto T by name.
            // anonymousObj only fixes T. A column with no matching member is ignored.
            return Connection.Query(sql, param, Transaction)
                .Select(row => JObject.FromObject((IDictionary<string, object>)row).ToObject<T>())
                .ToList();
        }

        public T SqlFirstOrDefaultAnonymousType<T>(string sql, T anonymousObj, object param = null)
        {
            // The whole query runs before the first row is taken. With no rows, the result is
            // null, since anonymous types are reference types.
            return SqlQueryAnonymousType(sql, anonymousObj, param).FirstOrDefault();
        }
    }

    public class EntityRepository<TContext, TEntity, TKey> : SqlRepository<TContext>, IRepository<TEntity, TKey> where TContext : DbContext where TEntity : EntityBase
    {
        public EntityRepository(TContext dbContext) : base(dbContext)
        {
        }

        private DbSet<TEntity> Set => _dbContext.Set<TEntity>();

        public void Insert(TEntity entity, bool autoSave = true)
        {
            Set.Add(entity);
            // With autoSave false, the entity stays pending and its id stays 0 until SaveChanges
            // runs on the same context.
            if (autoSave) _dbContext.SaveChanges();
        }

        public async Task InsertAsync(TEntity entity, bool autoSave = true)
        {
            await Set.AddAsync(entity);
            if (autoSave) await _dbContext.SaveChangesAsync();
        }

        public async Task UpdateAsync(TEntity entity, bool autoSave = true)
        {
            // Update marks every column modified. An entity with id 0 is instead marked Added and
            // gets inserted.
            Set.Update(entity);
            if (autoSave) await _dbContext.SaveChangesAsync();
        }

        public void InsertBulk(IEnumerable<TEntity> entities, bool autoSave = true)
        {
            Set.AddRange(entities);
            // All entities go in one SaveChanges, so one failure leaves none of them saved.
            if (autoSave) _dbContext.SaveChanges();
        }

        public bool Exist(Expression<Func<TEntity, bool>> predicate)
        {
            // The predicate must be translatable to SQL; it runs as an EXISTS query.
            return Set.Any(predicate);
        }

        public Task<bool> ExistAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return Set.AnyAsync(predicate);
        }

        public IQueryable<TEntity> AsTracking()
        {
            // Changes to these entities are written by the next SaveChanges on this context.
            return Set.AsTracking();
        }

        public IQueryable<TEntity> AsNoTracking()
        {
            // Changes to these entities are not saved; pass them to UpdateAsync to write them.
            return Set.AsNoTracking();
        }
    }

    public class Repository : SqlRepository<EfCoreDbContext>
    {
        public Repository(EfCoreDbContext dbContext) : base(dbContext)
        {
        }
    }

    public class Repository<TEntity, TKey> : EntityRepository<EfCoreDbContext, TEntity, TKey> where TEntity : EntityBase
    {
        public Repository(EfCoreDbContext dbContext) : base(dbContext)
        {
        }
    }

    public class OtherRepository<TEntity, TKey> : EntityRepository<EfCoreOtherDbContext, TEntity, TKey>, IOtherRepository<TEntity, TKey> where TEntity : EntityBase
    {
        public OtherRepository(EfCoreOtherDbContext dbContext) : base(dbContext)
        {
        }
    }

    /// <summary>
    /// This shares EfCoreDbContext with Repository, so within one scope both use the same
    /// connection and transaction.
    /// </summary>
    public class OpRepository : SqlRepository<EfCoreDbContext>, IOpRepository
    {
        public OpRepository(EfCoreDbContext dbContext) : base(dbContext)
        {
        }
    }
}

namespace BRIVELIN.EntityFrameworkCore.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// 注册仓储(Scoped)
        /// </summary>
        public static IServiceCollection AddEFCoreRespository(this IServiceCollection services)
        {
            // Everything here is scoped, so all repositories in one lifetime scope share one
            // context per type. RunInTransaction on any of them then covers raw SQL on the others.
            services.AddScoped<IRepository, Repository>();
            // The open generic is closed per entity type, e.g. IRepository<OrgJobLog, long>
            // becomes Repository<OrgJobLog, long>.
            services.AddScoped(typeof(IRepository<,>), typeof(Repository<,>));
            services.AddScoped(typeof(IOtherRepository<,>), typeof(OtherRepository<,>));
            services.AddScoped<IOpRepository, OpRepository>();
            return services;
        }
    }
}
