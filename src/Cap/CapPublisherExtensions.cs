using BRIVELIN.Common.Base.Models.Dtos.Cap;
using DotNetCore.CAP;

namespace BRIVELIN.Common.Base.Cap
{
    public static class CapPublisherExtensions
    {
        /// <summary>
        /// 发布租户消息
        /// </summary>
        public static void PublishWrap<T>(this ICapPublisher capPublisher, string name, TenantCapMsgDto<T> msgDto)
        {
            // The message is published as is under the given name; nothing is added to it here.
            capPublisher.Publish(name, msgDto);
        }
    }
}
