/*
 * Queues a WeChat official-account business-change notice for one user. It validates the input,
 * reads the template id from tb_sys_config_param, and optionally blocks repeats with a Redis key.
 * It then caches the template payload in Redis for 30 minutes and publishes a tenant CAP message
 * on push.template.msg that carries only msgCate and the cache key. The logger, repository and
 * publisher come from a lifetime scope opened per call, while the Redis client is injected.
 * Checked failures log and return false, and exceptions inside the try block are caught and also
 * return false.
 */
using Autofac;
using CSRedis;
using DotNetCore.CAP;
using BRIVELIN.Common.Base.Cap;
using BRIVELIN.Common.Base.Helpers;
using BRIVELIN.Common.Base.Models.Dtos.Cap;
using BRIVELIN.Common.Base.Models.Dtos.WechatMP;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;

namespace BRIVELIN.Common.Base.Services.Implement
{
    public class WXMPManager : IWXMPManager, IDependency
    {
        private readonly CSRedisClient _redisClient;

        public WXMPManager(CSRedisClient redisClient)
        {
            this._redisClient = redisClient;
        }
        public bool PushBizChangeTemplateMsg(Guid orgId, string msgCate, string openId, string title, string content, string url, string mpAppId, string mpPath, bool isDeduplication, int deduplicationOfSecond)
        {
            // The scope is disposed at the end, so resolved services must not be kept beyond this
            // call.
            using (var scope = IocManager.Container.BeginLifetimeScope())
            {
                var logger = scope.Resolve<ILogger<WXMPManager>>();
                if (string.IsNullOrEmpty(msgCate))
                {
                    logger.LogWarning("消息分类为空");
                    return false;
                }
                var messageRepository = scope.Resolve<IRepository>();
                var capPublisher = scope.Resolve<ICapPublisher>();

                // The template id is looked up on every call, not cached.
                var tid = messageRepository.ExecuteSqlScalar<string>(@"SELECT config_value 
            FROM tb_sys_config_param WHERE config_key='wx_template_msg_业务变更通知' ");
                if (string.IsNullOrEmpty(openId) || string.IsNullOrEmpty(tid))
                {
                    logger.LogWarning("OpenId为空或模板Id为空:" + openId + "/" + tid);
                    return false;
                }
                try
                {
                    //如果是防重的，需要特定取值：标题+内容+OpenId+模板Id
                    string keyValue = AlgorithmHelper.ComputeMD5Hash($"{title}|{content}|{openId}|{tid}");

                    // The hash key only blocks repeats when deduplication is on; its expiry is
                    // deduplicationOfSecond, so with 600 a second identical push within ten
                    // minutes returns false.
                    if (isDeduplication)
                    {
                        var redisKey = "push_wxmp_template_msg_repeat:" + keyValue;
                        // The key is set only if absent, in one call, so two identical pushes at once
                        // cannot both pass.
                        if (!_redisClient.Set(redisKey, 1, deduplicationOfSecond, RedisExistence.Nx))
                        {
                            logger.LogWarning("已触发防重:" + title + "|" + content);
                            return false;
                        }
                    }
                    else
                    {
                        // Without deduplication, a fresh 32-character hex Guid replaces the hash,
                        // so each call gets its own cache entry.
                        keyValue = Guid.NewGuid().ToString("N");
                    }

                    var redisCacheKey = "push_wxmp_template_msg_data:" + keyValue;

                    var templateData = new SendTemplateMsgAsyncInputDto
                    {
                        openId = openId,
                        templateId = tid,
                        data = new
                        {
                            first = new { value = title },
                            keyword1 = new { value = title },
                            keyword2 = new { value = content },
                            keyword3 = new { value = DateTime.Now.ToString("yyyy-MM-dd HH:mm") },
                            remark = new { value = "谢谢使用" }
                        },
                        url = url
                    };

                    // The mini-program target is attached when either the app id or the path is
                    // non-empty, even if the other one is missing.
                    if (string.IsNullOrEmpty(mpAppId) == false || string.IsNullOrEmpty(mpPath) == false)
                    {
                        templateData.miniprogram = new { appid = mpAppId, pagepath = mpPath };
                    }


                    // The cache entry is written before publishing, so the key in the message
                    // already resolves when the message is sent.
                    _redisClient.Set(redisCacheKey, templateData, TimeSpan.FromMinutes(30));

                    var tm = TenantCapMsgFactory.Create(orgId, new { msgCate, key = keyValue });
                    //发起推送
                    capPublisher.PublishWrap("push.template.msg", tm);
                    return true;
                }
                catch (Exception ex)
                {
                    // A dedup marker set above stays until it expires even when a later step
                    // throws, so a retry within that window returns false.
                    logger.LogError("推送模板消息发生异常：" + ex.Message);
                    return false;
                }
            }
        }
    }
}
