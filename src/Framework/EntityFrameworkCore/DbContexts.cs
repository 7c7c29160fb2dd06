using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Entity;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace BRIVELIN.EntityFrameworkCore.DbContexts
{
    /// <summary>
    /// 模型为所有带 [Table] 的 EntityBase 实体
    /// </summary>
    public abstract class EntityDbContext : DbContext
    {
        /// <summary>
        /// This takes untyped options so each subclass can pass its own typed
        /// DbContextOptions&lt;T&gt;.
        /// </summary>
        protected EntityDbContext(DbContextOptions options) : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Both contexts get the same model: every [Table] EntityBase type, whichever database
            // holds the table.
            foreach (var type in IocManager.AppTypes().Where(t => t.IsSubclassOf(typeof(EntityBase)) && t.GetCustomAttribute<TableAttribute>() != null))
            {
                // Types without [Table] are left out of the model, so Set<T>() on them fails when
                // used.
                modelBuilder.Entity(type);
            }
        }
    }

    /// <summary>
    /// 主数据库(SQLServer / 平台库)
    /// </summary>
    public class EfCoreDbContext : EntityDbContext
    {
        public EfCoreDbContext(DbContextOptions<EfCoreDbContext> options) : base(options)
        {
        }
    }

    /// <summary>
    /// ERP MySQL数据库
    /// </summary>
    public class EfCoreOtherDbContext : EntityDbContext
    {
        public EfCoreOtherDbContext(DbContextOptions<EfCoreOtherDbContext> options) : base(options)
        {
        }
    }
}
