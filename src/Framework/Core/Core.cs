using Autofac;
using BRIVELIN.Core.Domain;
using BRIVELIN.Core.Extensions;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace BRIVELIN.Core.Dependency
{
    /// <summary>
    /// 标记接口：实现类由 RegisterModule() 按其接口注册，每个生命域一个实例
    /// </summary>
    public interface IDependency
    {
    }

    /// <summary>
    /// 根容器
    /// </summary>
    public static class IocManager
    {
        /// <summary>
        /// This must be assigned before Resolve is called; while it is null, Resolve throws
        /// NullReferenceException.
        /// </summary>
        public static ILifetimeScope Container { get; set; }

        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        /// <summary>
        /// Lazy runs the scan once, even under concurrent first calls. Assemblies loaded after the
        /// first call are never seen.
        /// </summary>
        private static readonly Lazy<Type[]> _appTypes = new(() =>
        {
            var own = typeof(IocManager).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == own || a.GetReferencedAssemblies().Any(n => n.Name == own.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition)
                .ToArray();
        });

        /// <summary>
        /// 本库及引用本库的程序集中的类型：首次调用时扫描一次，每个租户生命域不再重复扫描
        /// </summary>
        internal static IEnumerable<Type> AppTypes()
        {
            return _appTypes.Value;
        }
    }
}

namespace BRIVELIN.Core.Exceptions
{
    /// <summary>
    /// 业务异常
    /// </summary>
    public class BRIVELINException : Exception
    {
        public EnumStateCode Code { get; }

        public BRIVELINException(string message) : this(message, EnumStateCode.FAIL)
        {
        }

        public BRIVELINException(string message, EnumStateCode code) : base(message)
        {
            Code = code;
        }

        public BRIVELINException(EnumStateCode code) : this(code.ToDescription(), code)
        {
        }
    }
}

namespace BRIVELIN.Core.Entity
{
    /// <summary>
    /// 实体基类
    /// </summary>
    public abstract class EntityBase
    {
        [Key]
        public long id { get; set; }
    }
}

namespace BRIVELIN.Core.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Description特性的文本，没有时为枚举名
        /// </summary>
        public static string ToDescription(this Enum value)
        {
            // A value with no named field, e.g. (EnumStateCode)3, gives "3". A combined flags
            // value gives its names joined by commas.
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        public static int ToInt(this Enum value)
        {
            // This throws OverflowException for a value outside the int range, e.g. from a
            // long-based enum.
            return Convert.ToInt32(value);
        }
    }
}
