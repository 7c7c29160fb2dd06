/*
 * Gives CAP message subscribers a helper that runs work inside a lifetime scope built for the
 * tenant whose id is in the message.
 */
using DotNetCore.CAP;
using BRIVELIN.Core.Dependency;
using Autofac;
using Microsoft.Extensions.Options;
using BRIVELIN.Common.Base.Models.Dtos.Cap;
using Microsoft.Extensions.DependencyInjection;

namespace BRIVELIN.Common.Base.Cap
{
    public class BaseCapSubscribe : ICapSubscribe
    {
        public void RunInLifeTimeScope(BaseCapMsgDto msgDto, Action<ILifetimeScope> execInScope, Action<IServiceCollection> execBeforeScope = null)
        {
            // The builder's second callback argument is discarded, so only the scope reaches
            // execInScope.
            TenantLifetimeScopeBuilder.Build(msgDto.org_id, (scope, _) => execInScope(scope), execBeforeScope);
        }
    }
}
