using Autofac;
using BRIVELIN.Core.Dependency;

namespace BRIVELIN.Autofac.Extensions
{
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// 注册所有 IDependency 实现类到其接口，每个生命域一个实例
        /// </summary>
        public static ContainerBuilder RegisterModule(this ContainerBuilder builder)
        {
            var types = IocManager.AppTypes().Where(t => typeof(IDependency).IsAssignableFrom(t)).ToArray();
            // Calling As replaces self-registration, so these types resolve only through their
            // interfaces, never as their own class or as IDependency.
            builder.RegisterTypes(types)
                .As(t => t.GetInterfaces().Where(i => i != typeof(IDependency)))
                .InstancePerLifetimeScope();
            return builder;
        }
    }
}
