/*
 * Publishes system business messages over CAP. An identical type, bizId and content sent again
 * within 30 seconds is suppressed by a marker key in Redis.
 */
using DotNetCore.CAP;
using BRIVELIN.Common.Base.Cap;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.Cap;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Extensions;
using Microsoft.Extensions.Logging;
using System;

namespace BRIVELIN.Common.Base.Services.Implement
{
    public class SysBizMsgManager : ISysBizMsgManager, IDependency
    {
        private readonly ICapPublisher _capPublisher;
        private readonly ILogger<SysBizMsgManager> logger;

        public SysBizMsgManager(
            ICapPublisher capPublisher,
            ILogger<SysBizMsgManager> logger)
        {
            this._capPublisher = capPublisher;
            this.logger = logger;
        }

        public void SendSysBizMsg(EnumSysBizMsgType type, long bizId, string content)
        {
            // The enum interpolates as its name, so type X, bizId 42 and content abc hash the text
            // X|42|abc; any change in content gives a new key.
            string keyValue = BRIVELIN.Common.Base.Helpers.AlgorithmHelper.ComputeMD5Hash($"{type}|{bizId}|{content}");
            var redisKey = "push_biz_msg_repeat:" + keyValue;
            if (RedisHelper.Exists(redisKey))
            {
                logger.LogWarning($"已触发防重:{type.ToDescription()}{bizId}|{content}");
                return;
            }

            // The marker is written before publishing and lasts 30 seconds whether or not Publish
            // succeeds.
            RedisHelper.Set(redisKey, 1, TimeSpan.FromSeconds(30));
            _capPublisher.Publish("sys.biz.msg.generate", new { bizId, type, content });

        }
    }
}
