/*
 * Runs store payments through one payment channel class: scan-code payments, hosted H5 and JSAPI
 * wallet payments, status queries, refunds, a paged real-time transaction report and upload of an
 * electronic receipt. Each payment operation first resolves a terminal code, from the POS number
 * inside the order number, from a terminal channel, or from a stored pay log. It then loads that
 * terminal's app credentials, merchant and terminal with GetPaySetting and initialises a new
 * channel object with them. Payment attempts are saved to the pay log as in progress before the
 * channel is called, then marked paid, in progress or failed from the response, and the query
 * methods reread those logs by order number or payment number. Terminal lookups by POS number and
 * by channel are cached in memory under one shared lock, with sliding expiry.
 */
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.Pay;
using BRIVELIN.Common.Base.Models.Entitys.Pay;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Domain;
using BRIVELIN.Core.Exceptions;
using BRIVELIN.EntityFrameworkCore.Repositories;
using BRIVELIN.Payment;
using BRIVELIN.Payment.Models;
using BRIVELIN.Payment.Models.ChinaUMSPay;
using BRIVELIN.Payment.PayChannel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BRIVELIN.Common.Base.Services.Implement
{
    /// <summary>
    /// Apart from the two terminal caches, which live as long as this instance, the class keeps no
    /// state between calls; each operation creates and initialises its own channel object.
    /// </summary>
    public class PayManager : IPayManager, IDependency
    {
        #region 构造函数
        /// <summary>
        /// Runs the raw SQL of this class: configuration and terminal lookups, the refund sum and
        /// the partial status updates of pay logs.
        /// </summary>
        private readonly IRepository _repository;
        /// <summary>
        /// Pay log rows, one per payment attempt, looked up by source_biz_no (the order number) or
        /// by pay_biz_no (the payment number sent to the channel).
        /// </summary>
        private readonly IRepository<StorePayLog, long> _storePayLogRepository;
        /// <summary>
        /// Refund log rows, tied to the refunded pay log through pay_log_id.
        /// </summary>
        private readonly IRepository<StorePayRefundLog, long> _storePayRefundLogRepository;
        /// <summary>
        /// Channel requests and responses are logged as JSON, tagged with the order number or
        /// refund serial number in brackets.
        /// </summary>
        private readonly ILogger<PayManager> _logger;
        public PayManager(
            IRepository repository,
            IRepository<StorePayLog, long> storePayLogRepository,
            IRepository<StorePayRefundLog, long> storePayRefundLogRepository,
            ILogger<PayManager> logger)
        {
            this._repository = repository;
            this._storePayLogRepository = storePayLogRepository;
            this._storePayRefundLogRepository = storePayRefundLogRepository;
            this._logger = logger;
        }
        #endregion

        /// <summary>
        /// 扩展属性：instMid
        /// </summary>
        private const string EXTEND_ATTRIBUTES_instMid = "instMid";

        #region 缓存处理
        /// <summary>
        /// POS终端缓存列表对象访问
        /// </summary>
        private readonly object _lockObj = new object();
        /// <summary>
        /// POS终端缓存列表
        /// </summary>
        private readonly List<Tuple<string, long, string, DateTime>> _terminalPosList = new List<Tuple<string, long, string, DateTime>>();

        /// <summary>
        /// 支付渠道终端缓存列表
        /// </summary>
        private readonly List<Tuple<EnumPayTerminalChannel, long, string, DateTime>> _terminalChannelList = new List<Tuple<EnumPayTerminalChannel, long, string, DateTime>>();
        #endregion

        #region 私有方法


        /// <summary>
        /// 获取门店支付配置信息
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="terminal_code">终端号</param>
        /// <returns></returns>
        private PaySettingDto GetPaySetting(long store_id, string terminal_code = null)
        {
            // Joins the store's enabled app settings with their enabled terminals and returns the
            // first row in order_index order. Without terminal_code the store's first configured
            // terminal is used; with one, only that terminal qualifies. A disabled or unknown
            // terminal gives null, which every caller turns into a 支付配置不存在 exception.
            var sqlWhere = new StringBuilder();
            var param = new Dictionary<string, object> {
                { "store_id", store_id }
            };
            // Only the parameter value varies with the terminal code, so the interpolated SQL text
            // has just two fixed shapes.
            if (!string.IsNullOrEmpty(terminal_code))
            {
                sqlWhere.AppendLine(" AND b.terminal_code=@terminal_code");
                param["terminal_code"] = terminal_code;
            }
            var sql = $@"
SELECT a.app_id,a.app_key,b.merchant_code,b.terminal_code,a.source_no FROM tb_sto_pay_base a
JOIN tb_sto_pay_terminal b ON a.id=b.pay_app_id AND a.store_id=b.store_id
WHERE a.store_id=@store_id AND a.is_enabled=1 AND b.is_enabled=1  {sqlWhere}
ORDER BY order_index
;";
            var paySettingList = _repository.SqlQuery<PaySettingDto>(sql, param);
            return paySettingList.FirstOrDefault();
        }

        /// <summary>
        /// 根据订单获取支付终端代码
        /// </summary>
        /// <param name="storeId"></param>
        /// <param name="orderNo">订单号</param>
        /// <returns></returns>
        private string GetPayTerminalCodeByOrderNo(long storeId, string orderNo)
        {
            string posNo;
            string terminalCode = null;
            // The POS number is characters 11 to 14 of the order number. The pattern is six
            // digits, four uppercase letters or digits, the four-digit POS number, four more
            // digits, an optional T and an optional colon suffix. For example 123456AB1200039876:2
            // yields POS number 0003. An order number of any other shape returns null, so
            // GetPaySetting falls back to the store's default terminal.
            var match = Regex.Match(orderNo, @"^\d{6}[A-Z0-9]{4}(\d{4})\d{4}[T]?(:[0-9]+)?$");
            if (match.Success && match.Groups.Count > 1)
            {
                posNo = match.Groups[1].Value;
                if (string.IsNullOrEmpty(posNo))
                {
                    return terminalCode;
                }
                // One timestamp serves both the expiry test and any new expiry written below.
                var now = DateTime.Now;
                var isRefreshCache = false;
                // The cache is keyed on both POS number and store, because the same POS number can
                // exist in several stores. It is read under the same lock as it is written, and an
                // expired entry is dropped before it is loaded again.
                Tuple<string, long, string, DateTime> posTerminalCache;
                lock (_lockObj)
                {
                    posTerminalCache = _terminalPosList.FirstOrDefault(x => x.Item1 == posNo && x.Item2 == storeId);
                }
                if (posTerminalCache == null)
                {
                    isRefreshCache = true;
                }
                else if (posTerminalCache.Item4 < now)
                {
                    isRefreshCache = true;
                    lock (_lockObj)
                    {
                        _terminalPosList.Remove(posTerminalCache);
                    }
                }
                else
                {
                    // Tuples are immutable, so a hit swaps the entry for a copy that expires 30
                    // minutes from now. The expiry therefore slides with use instead of running
                    // from the first load.
                    terminalCode = posTerminalCache.Item3;
                    lock (_lockObj)
                    {
                        _terminalPosList.Remove(posTerminalCache);
                        _terminalPosList.Add(new Tuple<string, long, string, DateTime>(posNo, storeId, terminalCode, now.AddMinutes(30)));//缓存30分钟
                    }
                }
                if (isRefreshCache)
                {
                    // The database lookup runs outside the lock; only the list accesses are
                    // serialised.
                    terminalCode = GetTerminalCodeByPosNo(storeId, posNo);
                    // An empty result is not cached, so a POS with no linked terminal is looked up
                    // in the database on every call.
                    if (!string.IsNullOrEmpty(terminalCode))
                    {
                        lock (_lockObj)
                        {
                            _terminalPosList.Add(new Tuple<string, long, string, DateTime>(posNo, storeId, terminalCode, now.AddMinutes(30)));//缓存30分钟
                        }
                    }
                }
            }
            // Null when the order number does not match the pattern, the POS number is unknown, or
            // no terminal is linked to it.
            return terminalCode;
        }

        /// <summary>
        /// 根据终端渠道获取支付终端代码
        /// </summary>
        /// <param name="storeId"></param>
        /// <param name="channel">终端渠道</param>
        /// <returns></returns>
        private string GetPayTerminalCodeByChannel(long storeId, EnumPayTerminalChannel channel)
        {
            // Uses the same cache pattern as the POS lookup, keyed on channel and store in
            // _terminalChannelList under the same lock. Entries slide forward by one day instead
            // of 30 minutes.
            string terminalCode = null;
            Tuple<EnumPayTerminalChannel, long, string, DateTime> posTerminalCache;
            lock (_lockObj)
            {
                posTerminalCache = _terminalChannelList.FirstOrDefault(x => x.Item1 == channel && x.Item2 == storeId);
            }
            var now = DateTime.Now;
            var isRefreshCache = false;
            if (posTerminalCache == null)
            {
                isRefreshCache = true;
            }
            else if (posTerminalCache.Item4 < now)
            {
                isRefreshCache = true;
                lock (_lockObj)
                {
                    _terminalChannelList.Remove(posTerminalCache);
                }
            }
            else
            {
                terminalCode = posTerminalCache.Item3;
                lock (_lockObj)
                {
                    _terminalChannelList.Remove(posTerminalCache);
                    _terminalChannelList.Add(new Tuple<EnumPayTerminalChannel, long, string, DateTime>(channel, storeId, terminalCode, now.AddDays(1)));//缓存1天
                }
            }

            if (isRefreshCache)
            {
                // A null or empty code is returned as is and not cached; GetPaySetting then uses
                // the store's first enabled terminal.
                terminalCode = _repository.ExecuteSqlScalar<string>("SELECT terminal_code FROM tb_sto_pay_terminal WHERE store_id=@store_id AND channel=@channel", new { store_id = storeId, channel = channel });
                if (!string.IsNullOrEmpty(terminalCode))
                {
                    lock (_lockObj)
                    {
                        _terminalChannelList.Add(new Tuple<EnumPayTerminalChannel, long, string, DateTime>(channel, storeId, terminalCode, now.AddDays(1)));//缓存1天
                    }
                }
            }

            return terminalCode;
        }

        /// <summary>
        /// 根据POS刷号获取终端代码
        /// </summary>
        /// <param name="storeId"></param>
        /// <param name="posNo">POS刷号</param>
        /// <returns></returns>
        private string GetTerminalCodeByPosNo(long storeId, string posNo)
        {
            // POS number 0010 is handled apart. Its relation row is found through a pos_id equal
            // to the store id plus 1000000, not through tb_sto_pos; for example store 25 matches
            // pos_id 1000025.
            if (posNo == "0010")
            {
                var sql = @"
SELECT
terminal.terminal_code
FROM
tb_sto_store a 
JOIN tb_sto_pay_teriminal_pos_rel rel ON a.id+1000000 = rel.pos_id
JOIN tb_sto_pay_terminal terminal ON rel.pay_teriminal_id=terminal.id
WHERE a.id=@storeId";
                return _repository.ExecuteSqlScalar<string>(sql, new { storeId = storeId });
            }

            // Other POS numbers are matched on tb_sto_pos.no within the store, and the terminal
            // must belong to the same store as the POS. This method has no cache of its own:
            // GetPayTerminalCodeByOrderNo caches its results, while QueryRealTimeSummaryReport
            // calls it directly.
            string terminalCode = _repository.ExecuteSqlScalar<string>(@"
SELECT b.terminal_code FROM tb_sto_pay_teriminal_pos_rel a
JOIN tb_sto_pay_terminal b ON a.pay_teriminal_id=b.id
JOIN tb_sto_pos c ON a.pos_id=c.id AND b.store_id=c.store_id
WHERE c.store_id=@storeId AND c.no=@no", new { no = posNo, storeId = storeId });
            return terminalCode;
        }
        #endregion

        /// <summary>
        /// 根据交易码获取支付平台名称
        /// </summary>
        /// <param name="pay_code">交易码</param>
        /// <returns>支付平台名称</returns>
        public string GetThirdPartyNameByPayCode(string pay_code)
        {
            // Classifies the payment code only by length and leading digits. Eighteen digits
            // starting 10 to 16 gives 微信钱包; 16 to 24 digits starting 2 or 3 gives 支付宝钱包; 19 digits
            // starting 62 gives 银联二维码. For example a 19-digit code starting 62 fails the first two
            // patterns and matches the third. Null, empty or unmatched codes return an empty
            // string.
            string result = "";
            if (string.IsNullOrEmpty(pay_code))
            {
                return result;
            }
            if (Regex.IsMatch(pay_code, "^1[0-6][0-9]{16}$"))
            {
                result = "微信钱包";
            }
            else if (Regex.IsMatch(pay_code, "^[2-3][0-9]{15,23}$"))
            {
                result = "支付宝钱包";
            }
            else if (Regex.IsMatch(pay_code, "^62[0-9]{17}$"))
            {
                result = "银联二维码";
            }
            return result;
        }



        /// <summary>
        /// 提交扫码支付
        /// </summary>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        public async Task<CallResult> ScanCodePayOrderAsync(long storeId, PayOrderAsyncInputDto inputDto)
        {
            // The terminal comes from the POS number embedded in the order number; GetPaySetting
            // falls back to the store default when none is found.
            var terminalCode = GetPayTerminalCodeByOrderNo(storeId, inputDto.order_no);
            var paySetting = GetPaySetting(storeId, terminalCode);
            if (paySetting == null)
            {
                throw new BRIVELINException("支付配置不存在", EnumStateCode.FAIL);
            }

            IPayChannel payChannel = new ChinaUMSPayChannel();
            payChannel.InitApp(paySetting.app_id, paySetting.app_key);
            //检查订单是否已经付款
            if (await _storePayLogRepository.ExistAsync(x=> x.source_biz_no== inputDto.order_no && x.status==(int)EnumStorePayLogStatus.支付成功))
            {
                // Only a log already in the success state blocks a new attempt. Failed or
                // in-progress logs for the same order number allow another try, and each try adds
                // its own log row.
                throw new BRIVELINException("订单已支付", EnumStateCode.FAIL);
            }

            // Merchant and terminal are saved from the resolved setting; later queries and refunds
            // pass them back to GetPaySetting. pay_amount is in hundredths of the input amount,
            // truncated by the int cast (12.34 becomes 1234). Here pay_biz_no is the plain order
            // number, unlike the H5 and JSAPI paths, which use GetPayBizNo. third_party_name is
            // first guessed from the pay code and replaced on success.
            var entity = new StorePayLog
            {
                create_time = DateTime.Now,
                extern_param = JsonConvert.SerializeObject(inputDto.extend_attributes),
                merchant_code = paySetting.merchant_code,
                terminal_code = paySetting.terminal_code,
                pay_amount = (int)(inputDto.pay_amount * 100),
                source_biz_no = inputDto.order_no,
                source_biz_remark = inputDto.remark,
                pay_biz_no = inputDto.order_no,
                store_id = storeId,
                status = (int)EnumStorePayLogStatus.支付中,
                pay_code=inputDto.pay_code,
                third_party_name= GetThirdPartyNameByPayCode(inputDto.pay_code)
            };

            // The log is saved before the channel call, so the attempt exists in the in-progress
            // state even if the call throws.
            await _storePayLogRepository.InsertAsync(entity, true);

            // The amount is sent in the same integer hundredths. The order number goes as
            // merchantOrderId, which QueryPayAsync and RefundPayAsync send again in their own
            // requests.
            SubmitPayInputDto input = new SubmitPayInputDto()
            {
                merchantCode = paySetting.merchant_code,
                terminalCode = paySetting.terminal_code,
                transactionAmount = entity.pay_amount, 
                merchantOrderId = entity.source_biz_no,
                merchantRemark=entity.source_biz_remark,
                payCode = inputDto.pay_code,
                srcReserved = "扫码支付",
                orderDesc = $"{inputDto.scene}订单：{entity.source_biz_no}",
                ip= inputDto.ip
            };
            // When the caller asks to wait for the result, invocationMode is cleared to an empty
            // string; otherwise the value the DTO sets itself is sent.
            if (inputDto.is_wait_pay_result)
            {
                input.invocationMode = string.Empty;
            }


            _logger.LogInformation($"提交扫码支付[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(input));
            SubmitPayOutputDto output = await payChannel.SubmitPayAsync(input);
            _logger.LogInformation($"扫码支付响应[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(output));
            // errCode PG is accepted as not final: the log stays in progress and the call still
            // returns Ok, so the outcome can be settled later through QueryPayAsync.
            if (output.IsResultSuccess || output.errCode=="PG")
            {
                if (output.IsResultSuccess)
                {
                    // The channel's order id is stored as transaction_id. QueryPayAsync sends it
                    // as originalOrderId, and RefundPayAsync sends it as the original order of a
                    // refund.
                    entity.transaction_id = output.orderId;
                    entity.third_party_name = output.thirdPartyName;
                    entity.thirdparty_order_id = output.thirdPartyOrderId;
                    entity.thirdparty_pay_info = output.thirdPartyPayInformation;
                    entity.thirdparty_buyer_name = output.thirdPartyBuyerUserName;
                    entity.thirdparty_buyer_id = output.thirdPartyBuyerId;
                    entity.status = (int)EnumStorePayLogStatus.支付成功;
                    entity.update_time = DateTime.Now;
                    await _storePayLogRepository.UpdateAsync(entity, true);
                }
                else
                {
                    entity.status = (int)EnumStorePayLogStatus.支付中;
                    entity.update_time = DateTime.Now;
                    await _storePayLogRepository.UpdateAsync(entity, true);
                }
                // Both accepted outcomes return the pay log id, not a channel order id.
                return CallResult.Ok(entity.id);
            }
            else
            {
                // Any other response marks the log failed, with errInfo as reason, and returns a
                // failed result instead of throwing.
                entity.status = (int)EnumStorePayLogStatus.支付失败;
                entity.reason = output.errInfo;
                entity.update_time = DateTime.Now;
                await _storePayLogRepository.UpdateAsync(entity, true);

                return CallResult.Fail(output.errInfo);
            }
        }

        /// <summary>
        /// 查询订单支付状态
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="order_no"></param>
        /// <returns></returns>
        public async Task<CallResult<QueryPayAsyncOutputDto>> QueryPayAsync(long store_id, string order_no)
        {
            IPayChannel payChannel = new ChinaUMSPayChannel();
            // Retries insert another log for the same order number, so the latest attempt is
            // queried.
            var entity = await _storePayLogRepository.AsTracking().OrderByDescending(x => x.id).FirstOrDefaultAsync(x => x.source_biz_no == order_no && x.store_id == store_id);
            if (entity == null)
            {
                throw new BRIVELINException("订单不存在", EnumStateCode.FAIL);
            }
            // The app credentials, merchant and terminal all come from the terminal stored on the
            // log, since the terminals of a store may belong to different apps.
            var paySetting = GetPaySetting(store_id, entity.terminal_code);
            if (paySetting == null)
            {
                throw new BRIVELINException("支付配置不存在", EnumStateCode.FAIL);
            }
            payChannel.InitApp(paySetting.app_id, paySetting.app_key);
            // originalOrderId carries transaction_id, which this class fills only on a success
            // response.
            QueryPayInputDto input = new QueryPayInputDto()
            {
                merchantCode = entity.merchant_code,
                merchantOrderId = entity.source_biz_no,
                terminalCode = entity.terminal_code,
                originalOrderId = entity.transaction_id
            };
            _logger.LogInformation($"提交查询支付[{entity.source_biz_no}-{entity.store_id}]：" + JsonConvert.SerializeObject(input));
            QueryPayOutputDto output = await payChannel.QueryPayAsync(input);
            _logger.LogInformation($"查询支付响应[{entity.source_biz_no}-{entity.store_id}]：" + JsonConvert.SerializeObject(output));
            // IsResultSuccess only means the query itself worked. The payment outcome is in
            // orderStatus, and only TRADE_SUCCESS marks the log paid.
            if (output.IsResultSuccess)
            {
                if("TRADE_SUCCESS".Equals(output.orderStatus))
                {
                    entity.transaction_id = output.orderId;
                    entity.third_party_name = output.thirdPartyName;
                    entity.thirdparty_order_id = output.thirdPartyOrderId;
                    entity.thirdparty_pay_info = output.thirdPartyPayInformation;
                    entity.thirdparty_buyer_id = output.thirdPartyBuyerId;
                    entity.status = (int)EnumStorePayLogStatus.支付成功;
                    entity.update_time = DateTime.Now;
                    await _storePayLogRepository.UpdateAsync(entity, true);

                    return CallResult.Ok(new QueryPayAsyncOutputDto()
                    {
                        merchantOrderId = output.merchantOrderId,
                        orderId = output.orderId,
                        orderStatus = output.orderStatus,
                        queryResCode = output.queryResCode
                    });
                }
                else
                {
                    // Any other order status sets the log back to in progress.
                    entity.status = (int)EnumStorePayLogStatus.支付中;
                    entity.update_time = DateTime.Now;
                    // The raw UPDATE writes only status and update_time for this id, with values
                    // taken from the entity; other entity fields are not saved here.
                    _repository.ExecuteSqlRaw("UPDATE tb_sto_pay_log SET status=@status,update_time=@update_time WHERE id=@id", entity);

                    // An unfinished payment still returns Ok, so callers have to read orderStatus
                    // in the result.
                    return CallResult.Ok(new QueryPayAsyncOutputDto()
                    {
                        merchantOrderId = output.merchantOrderId,
                        orderId = output.orderId,
                        orderStatus = output.orderStatus,
                        queryResCode = output.queryResCode
                    });
                }
            }
            else
            {
                // A failed query marks the attempt failed through the same kind of partial update,
                // this time also writing errInfo as reason.
                entity.reason = output.errInfo;
                entity.status = (int)EnumStorePayLogStatus.支付失败;
                entity.update_time = DateTime.Now;
                _repository.ExecuteSqlRaw("UPDATE tb_sto_pay_log SET status=@status,update_time=@update_time,reason=@reason WHERE id=@id", entity);

                return CallResult.Fail<QueryPayAsyncOutputDto>(output.errInfo);
            }
        }

        /// <summary>
        /// 申请退款
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="inputDto"></param>
        /// <returns></returns>
        public async Task<CallResult<string>> RefundPayAsync(long store_id, RefundOrderAsyncInputDto inputDto)
        {
            IPayChannel payChannel = new ChinaUMSPayChannel();
            // Of several logs for one order number, the paid one is refunded, else the latest.
            var payLog = _storePayLogRepository.AsNoTracking().OrderByDescending(x => x.status == (int)EnumStorePayLogStatus.支付成功).ThenByDescending(x => x.id).FirstOrDefault(x => x.source_biz_no == inputDto.order_no && x.store_id == store_id);
            if (payLog == null)
            {
                throw new BRIVELINException("订单不存在", EnumStateCode.FAIL);
            }
            // The refund goes through the app of the terminal that took the payment.
            var paySetting = GetPaySetting(store_id, payLog.terminal_code);
            if (paySetting == null)
            {
                throw new BRIVELINException("支付配置不存在", EnumStateCode.FAIL);
            }
            payChannel.InitApp(paySetting.app_id, paySetting.app_key);
            // refund_amount uses the same hundredths conversion as payments, so the limit check
            // below compares it directly with pay_amount.
            var entity = new StorePayRefundLog
            {
                store_id = store_id,
                create_time = DateTime.Now,
                pay_log_id = payLog.id,
                refund_amount = (int)(inputDto.refund_amount * 100),
                refund_remark = inputDto.refund_remark,
                refund_status = (int)EnumStorePayRefundLogStatus.退款中,
                serial_number=inputDto.refund_no
            };

            // Without a caller refund number, a provisional serial is set so the row is inserted
            // with one. It is rebuilt after the insert from the id the entity then holds.
            if (string.IsNullOrEmpty(entity.serial_number))
            {
                entity.serial_number = payLog.source_biz_no + ":" + entity.id;
            }



            // Only refunds with refund_status 3 (退款成功) count toward the limit, so refunds still
            // in progress or failed do not use up the paid amount. For example, with 1000 paid and
            // 600 already refunded, a request for 500 is rejected.
            var refundAmount = _repository.ExecuteSqlScalar<int>("SELECT SUM(refund_amount) FROM tb_sto_pay_refund_log WHERE pay_log_id=@pay_log_id AND store_id=@store_id AND refund_status=3",
                new
                {
                    pay_log_id = payLog.id,
                    store_id = store_id
                });
            // The check runs before the refund log is inserted, so a rejected request leaves no
            // row.
            if (refundAmount + entity.refund_amount > payLog.pay_amount)
            {
                throw new BRIVELINException("超出订单支付金额，无法退款", EnumStateCode.FAIL);
            }
            await _storePayRefundLogRepository.InsertAsync(entity, true);
            // The rebuilt serial is order number, colon, refund log id; for example order A100
            // with refund log 57 gives A100:57. It reaches the database with the update in either
            // outcome below.
            if (string.IsNullOrEmpty(inputDto.refund_no))
            {
                //单号规则：订单号:退款记录流水ID
                entity.serial_number = payLog.source_biz_no + ":" + entity.id;
            }

            // refundRequestId is the serial number. Merchant, terminal and original order id come
            // from the pay log, not from the resolved setting.
            RefundPayInputDto input = new RefundPayInputDto()
            {
                merchantCode = payLog.merchant_code,
                terminalCode = payLog.terminal_code,
                transactionAmount = entity.refund_amount,
                merchantOrderId = payLog.source_biz_no,
                merchantRemark = inputDto.refund_remark,
                refundRequestId = entity.serial_number,
                originalOrderId = payLog.transaction_id,
                refundDesc = $"{payLog.source_biz_no}:{payLog.source_biz_remark}"
            };
            _logger.LogInformation($"提交退款[{entity.serial_number}]：" + JsonConvert.SerializeObject(input));
            RefundPayOutputDto output = await payChannel.RefundPayAsync(input);
            _logger.LogInformation($"退款响应[{entity.serial_number}]：" + JsonConvert.SerializeObject(output));
            // On success the refund's channel order id is stored and returned. Only refunds saved
            // in this success state count toward the limit of later refunds.
            if (output.IsResultSuccess)
            {
                entity.refund_status = (int)EnumStorePayRefundLogStatus.退款成功;
                entity.transaction_id = output.orderId;
                entity.update_time = DateTime.Now;
                await _storePayRefundLogRepository.UpdateAsync(entity, true);
                return CallResult.Ok(output.orderId);
            }
            else
            {
                // A failed refund stays on record as failed, with errInfo as reason, and the
                // caller gets a failed result rather than an exception.
                entity.refund_status = (int)EnumStorePayRefundLogStatus.退款失败;
                entity.reason = output.errInfo;
                entity.update_time = DateTime.Now;
                await _storePayRefundLogRepository.UpdateAsync(entity, true);

                return CallResult.Fail<string>(output.errInfo);
            }
        }


        /// <summary>
        /// 查询实时汇总报表
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="pos_no">POS刷号</param>
        /// <param name="start_time"></param>
        /// <param name="end_time"></param>
        /// <returns></returns>
        public async Task<CallResult<QueryRealTimeSummaryReportOutputDto>> QueryRealTimeSummaryReport(long store_id,string pos_no, DateTime start_time ,DateTime end_time)
        {
            // Fetches every page of the channel's real-time report for one merchant and terminal
            // in the time range, then totals the rows per transaction type.
            IPayChannel payChannel = new ChinaUMSPayChannel();
            // The terminal comes straight from the POS number lookup without the cache, and may be
            // null; its app and merchant are used, else the store's default.
            var termNo = GetTerminalCodeByPosNo(store_id, pos_no);
            var paySetting = GetPaySetting(store_id, termNo);
            if (paySetting == null)
            {
                throw new BRIVELINException("支付配置不存在", EnumStateCode.FAIL);
            }
            payChannel.InitApp(paySetting.app_id, paySetting.app_key);
            // Pages start at index 0 with 20 rows each. The starting value y of finalPage is never
            // tested before the first request, because the do-while always runs once and stops
            // after the first page that reports finalPage y.
            var pageIndex = 0;
            var finalPage = "y";
            var itemList = new List<QueryRealTimeReportPageItemDto>();
            do
            {
                // Both times are sent in a 24-hour yyyy-MM-dd HH:mm:ss format.
                QueryRealTimeReportInputDto input = new QueryRealTimeReportInputDto()
                {
                    belongBranch = "104000",
                    mchntNo = paySetting.merchant_code,
                    pageIdx = pageIndex.ToString(),
                    pageSize = 20.ToString(),
                    queryType = "merchant",
                    termNo = termNo,
                    transBeginTime = start_time.ToString("yyyy-MM-dd HH:mm:ss"),
                    transEndTime= end_time.ToString("yyyy-MM-dd HH:mm:ss")
                };
                var output = await payChannel.QueryRealTimeReportAsync(input);
                if (!output.IsResultSuccess)
                {
                    // A failed page throws, and the pages already fetched are discarded.
                    throw new BRIVELINException("响应出错:"+output.respDesc, EnumStateCode.FAIL);
                }
                finalPage = output.finalPage;
                if(output.queryResult.Any())
                {
                    itemList.AddRange(output.queryResult);
                }
                pageIndex++;
            } while (finalPage != "y");

            // transQty adds one for each row with a positive realTransAmt and subtracts one for
            // any other row, while transAmt is the signed sum. For example rows of 50, 30 and -20
            // in one type give transQty 1 and transAmt 60.
            var items= itemList.GroupBy(x => x.transType).Select(x => new QueryRealTimeSummaryReportItemDto
            {
                transType = x.Key,
                transQty = x.Sum(y => y.realTransAmt > 0 ? 1 : -1),
                transAmt = x.Sum(y => y.realTransAmt)
            }).ToList();
            // termNo is returned as looked up, which may be null.
            return CallResult.Ok(new QueryRealTimeSummaryReportOutputDto {
                items = items,
                mchntNo= paySetting.merchant_code,
                termNo=termNo
            });
        }

        /// <summary>
        /// 获取支付平台订单号
        /// </summary>
        /// <param name="paySetting"></param>
        /// <param name="orderNo">订单号</param>
        /// <param name="storeId"></param>
        /// <returns></returns>
        private string GetPayBizNo(PaySettingDto paySetting, string orderNo, long storeId)
        {
            // The payment number is the configured source_no followed by the order number. When
            // earlier logs exist, _n is appended, where n counts this store's logs whose
            // pay_biz_no starts with that prefix. With source_no S1 and order A100, the first
            // attempt gets S1A100, the second S1A100_1 and the third S1A100_2. Each attempt thus
            // sends its own merOrderId, which QueryRemotePayAsync can use to find it.
            var payNo = paySetting.source_no + orderNo; 
            var countNum = _storePayLogRepository.ExecuteSqlScalar<int>("SELECT COUNT(1) FROM tb_sto_pay_log WHERE pay_biz_no LIKE @pay_biz_no AND store_id=@store_id", new { pay_biz_no = payNo + "%", store_id = storeId });
            if (countNum > 0)
            {
                payNo = $"{payNo}_{countNum}";
            }
            return payNo;
        }

        /// <summary>
        /// 构建支付宝H5支付链接
        /// </summary>
        /// <param name="storeId"></param>
        /// <param name="inputDto"></param>
        /// <returns>支付链接</returns>
        public CallResult<string> BuildAlipayPayH5Url(long storeId,BuildAlipayPayH5InputDto inputDto)
        {
            // Uses the store's terminal for the H5与JSAPI channel, saves an in-progress log and
            // returns the payment URL built by the channel. No payment result is read here;
            // QueryRemotePayAsync fetches it later.
            IPayChannel payChannel = new ChinaUMSPayChannel();
            var terminalCode= GetPayTerminalCodeByChannel(storeId, EnumPayTerminalChannel.H5与JSAPI);
            var paySetting = GetPaySetting(storeId, terminalCode);
            if (paySetting == null)
            {
                throw new BRIVELINException("支付配置不存在", EnumStateCode.FAIL);
            }
            payChannel.InitApp(paySetting.app_id, paySetting.app_key);


            //检查订单是否已经付款
            if (_storePayLogRepository.Exist(x => x.source_biz_no == inputDto.order_no && x.status == (int)EnumStorePayLogStatus.支付成功))
            {
                throw new BRIVELINException("订单已支付", EnumStateCode.FAIL);
            }

            // The dictionary is created when absent because instMid is written into it below.
            if (inputDto.extend_attributes == null)
            {
                inputDto.extend_attributes = new Dictionary<string, string>();
            }

            //拼接支付交易号
            var payBizNo = GetPayBizNo(paySetting, inputDto.order_no, storeId);

            // msgId is a new GUID for each request, merOrderId is the numbered payment number
            // rather than the order number, and orderDesc joins the order number and the remark
            // with a comma.
            var input = new BuildH5PayUrlInputDto()
            {
                msgId = Guid.NewGuid().ToString(),
                merOrderId = payBizNo,
                orderDesc = inputDto.order_no + "," + inputDto.remark,
                totalAmount = (int)(inputDto.pay_amount * 100),
                notifyUrl = inputDto.notify_url,
                returnUrl = inputDto.return_url,
                mid = paySetting.merchant_code,
                tid = paySetting.terminal_code
            };
            // instMid is not set in this method, so its value comes from the DTO itself. It is
            // saved in extern_param because QueryRemotePayAsync reads it back from there for the
            // status query.
            inputDto.extend_attributes[EXTEND_ATTRIBUTES_instMid] = input.instMid;
            var entity = new StorePayLog
            {
                create_time = DateTime.Now,
                extern_param = JsonConvert.SerializeObject(inputDto.extend_attributes),
                merchant_code = paySetting.merchant_code,
                terminal_code = paySetting.terminal_code,
                pay_amount = (int)(inputDto.pay_amount * 100),
                source_biz_no = inputDto.order_no,
                source_biz_remark = inputDto.remark,
                pay_biz_no = payBizNo,
                store_id = storeId,
                status = (int)EnumStorePayLogStatus.支付中,
                third_party_name = "支付宝钱包",
            };

            // The log is inserted before the URL is built, so it exists even if the channel call
            // throws. It stays in progress until QueryRemotePayAsync updates it.
            _storePayLogRepository.Insert(entity, true);

            //向中国银联发送创单请求
            _logger.LogInformation($"构建支付宝H5支付链接[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(input));
            var url = payChannel.BuildAlipayPayH5Url(input);
            _logger.LogInformation($"响应支付宝H5支付链接[{entity.source_biz_no}]：" + url);

            return CallResult.Ok(url);
        }

        /// <summary>
        /// 微信公众号支付
        /// </summary>
        /// <param name="storeId"></param>
        /// <param name="inputDto"></param>
        /// <returns>JSAPI支付参数</returns>
        public async Task<CallResult<WxJSAPIPayOutputDto>> WxJSAPIPayAsync(long storeId, WxJSAPIPayInputDto inputDto)
        {
            // Follows the same steps as the H5 link, but submits the order to the channel and
            // returns the JSAPI parameters that the client uses to start the payment.
            IPayChannel payChannel = new ChinaUMSPayChannel();
            var terminalCode = GetPayTerminalCodeByChannel(storeId, EnumPayTerminalChannel.H5与JSAPI);
            var paySetting = GetPaySetting(storeId, terminalCode);
            if (paySetting == null)
            {
                throw new BRIVELINException("支付配置不存在", EnumStateCode.FAIL);
            }
            payChannel.InitApp(paySetting.app_id, paySetting.app_key);


            //检查订单是否已经付款
            if (await _storePayLogRepository.ExistAsync(x => x.source_biz_no == inputDto.order_no && x.status == (int)EnumStorePayLogStatus.支付成功))
            {
                throw new BRIVELINException("订单已支付", EnumStateCode.FAIL);
            }

            //拼接支付交易号
            var payBizNo = GetPayBizNo(paySetting, inputDto.order_no, storeId);

            // subAppId and subOpenId carry the caller's app id and open id. The amount uses the
            // same hundredths conversion as the log.
            var input = new SubmitWxPublicAccountPayInputDto()
            {
                totalAmount = (int)(inputDto.pay_amount * 100),
                notifyUrl = inputDto.notify_url,
                returnUrl = inputDto.return_url,
                mid = paySetting.merchant_code,
                tid = paySetting.terminal_code,
                merOrderId = payBizNo,
                msgId = Guid.NewGuid().ToString(),
                orderDesc = inputDto.order_no + "," + inputDto.remark,
                subAppId = inputDto.app_id,
                subOpenId = inputDto.open_id
            };
            if (inputDto.extend_attributes == null)
            {
                inputDto.extend_attributes = new Dictionary<string, string>();
            }
            // Stored in extern_param for QueryRemotePayAsync, as on the H5 path.
            inputDto.extend_attributes[EXTEND_ATTRIBUTES_instMid] = input.instMid;
            var entity = new StorePayLog
            {
                create_time = DateTime.Now,
                extern_param = JsonConvert.SerializeObject(inputDto.extend_attributes),
                merchant_code = paySetting.merchant_code,
                terminal_code = paySetting.terminal_code,
                pay_amount = (int)(inputDto.pay_amount * 100),
                source_biz_no = inputDto.order_no,
                pay_biz_no= payBizNo,
                source_biz_remark = inputDto.remark,
                store_id = storeId,
                status = (int)EnumStorePayLogStatus.支付中,
                third_party_name = "微信钱包",
            };
            // The log is inserted before submission, so any of the exceptions below leaves it in
            // progress.
            await _storePayLogRepository.InsertAsync(entity, true);
            _logger.LogInformation($"提交微信公众号支付[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(input));
            var jsPayRes = await payChannel.SubmitWxPublicAccountPayAsync(input);
            _logger.LogInformation($"微信公众号支付响应[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(jsPayRes));
            if (jsPayRes == null)
            {
                throw new BRIVELINException("响应为空,msgId:"+input.msgId, EnumStateCode.FAIL);
            }
            // A result counts only with errCode SUCCESS and a jsPayRequest present. A null
            // response, any other code and a missing jsPayRequest each throw; the first and third
            // put msgId in the message so it can be matched with the logged request.
            if ("SUCCESS".Equals(jsPayRes.errCode) == false)
            {
                throw new BRIVELINException(jsPayRes.errMsg, EnumStateCode.FAIL);
            }
            if (jsPayRes.jsPayRequest == null)
            {
                throw new BRIVELINException("响应jsPayRequest为空,msgId:" + input.msgId, EnumStateCode.FAIL);
            }

            return CallResult.Ok(new WxJSAPIPayOutputDto {
                appId = jsPayRes.jsPayRequest.appId,
                timeStamp = jsPayRes.jsPayRequest.timeStamp,
                nonceStr = jsPayRes.jsPayRequest.nonceStr,
                package = jsPayRes.jsPayRequest.package,
                signType = jsPayRes.jsPayRequest.signType,
                paySign = jsPayRes.jsPayRequest.paySign
            });
        }

        /// <summary>
        /// 查询远场支付交易状态
        /// </summary>
        /// <param name="orderNo"></param>
        /// <param name="payOrderNo"></param>
        /// <returns></returns>
        public async Task<CallResult<QueryRemotePayOutputDto>> QueryRemotePayAsync(string orderNo="",string payOrderNo="")
        {
            // Looks up by order number when one is given, else by payment number, so orderNo wins
            // when both are passed.
            if (string.IsNullOrEmpty(orderNo) && string.IsNullOrEmpty(payOrderNo))
            {
                return CallResult.Fail<QueryRemotePayOutputDto>("订单号和支付单号不能同时为空", EnumStateCode.FAIL);
            }
            StorePayLog entity = null; 
            if (!string.IsNullOrEmpty(orderNo))
            {
                // These lookups do not filter by store. An order with more than one log, for
                // example after a retry, is queried by its latest attempt.
                entity = await _storePayLogRepository.AsTracking().OrderByDescending(x => x.id).FirstOrDefaultAsync(x => x.source_biz_no == orderNo);
            }
            else if (!string.IsNullOrEmpty(payOrderNo))
            {
                // Expects at most one log for a payment number.
                entity = await _storePayLogRepository.AsTracking().SingleOrDefaultAsync(x => x.pay_biz_no == payOrderNo);
            }
            if (entity == null)
            {
                throw new BRIVELINException("订单不存在", EnumStateCode.FAIL);
            }

            var payChannel = new ChinaUMSPayChannel();
            // The store and terminal come from the log, since this method takes no store id.
            var paySetting = GetPaySetting(entity.store_id, entity.terminal_code);
            if (paySetting == null)
            {
                throw new BRIVELINException("支付配置不存在", EnumStateCode.FAIL);
            }
            payChannel.InitApp(paySetting.app_id, paySetting.app_key);

            // instMid stays empty when the log has no extern_param, the JSON is null, or the key
            // is missing. Logs from the scan-code path hold only the caller's attributes, so they
            // lack it unless the caller supplied it.
            var instMid = string.Empty;
            var extendAttributes = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(entity.extern_param))
            {
                extendAttributes = JsonConvert.DeserializeObject<Dictionary<string, string>>(entity.extern_param) ?? new Dictionary<string, string>();
                if (extendAttributes.ContainsKey(EXTEND_ATTRIBUTES_instMid))
                {
                    instMid = extendAttributes[EXTEND_ATTRIBUTES_instMid];
                }
            }
            // merOrderId is pay_biz_no, the number sent as merOrderId when the H5 or JSAPI order
            // was created.
            var input = new QueryRemotePayStatusInputDto
            {
                msgId = Guid.NewGuid().ToString(),
                mid = paySetting.merchant_code,
                tid = paySetting.terminal_code,
                srcReserve = "",
                merOrderId = entity.pay_biz_no,
                instMid = instMid
            };
            _logger.LogInformation($"提交远场支付交易状态查询[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(input));
            var output = await payChannel.QueryRemotePayStatusAsync(input);
            _logger.LogInformation($"提交远场支付交易状态查询响应[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(output));
            // errCode SUCCESS means the query worked; status TRADE_SUCCESS means the order is
            // paid.
            if ("SUCCESS".Equals(output.errCode))
            {
                if ("TRADE_SUCCESS".Equals(output.status))
                {
                    // targetOrderId fills both transaction_id and thirdparty_order_id.
                    // thirdparty_order_id and thirdparty_buyer_id are what
                    // UploadWeChatCodeShoppingReceiptsAsync later sends, and the buyer id prefers
                    // subBuyerId over buyerId.
                    entity.transaction_id = output.targetOrderId;
                    entity.thirdparty_order_id = output.targetOrderId;
                    entity.thirdparty_pay_info = output.billFundsDesc;
                    entity.thirdparty_buyer_name = output.buyerUsername;
                    entity.thirdparty_buyer_id = output.subBuyerId ?? output.buyerId;
                    entity.status = (int)EnumStorePayLogStatus.支付成功;
                    entity.update_time = DateTime.Now;
                    await _storePayLogRepository.UpdateAsync(entity, true);

                    // Only the paid result carries orderNo and the stored extend attributes,
                    // instMid included.
                    return CallResult.Ok(new QueryRemotePayOutputDto
                    { 
                        totalAmount= output.totalAmount,
                        errCode= output.errCode,
                        errMsg= output.errMsg,  
                        status  = output.status,
                        orderNo= entity.source_biz_no,
                        externParam= extendAttributes
                    });
                }
                else
                {
                    // Any other status sets the log back to in progress through a partial update
                    // of status and update_time.
                    entity.status = (int)EnumStorePayLogStatus.支付中;
                    entity.update_time = DateTime.Now;
                    _repository.ExecuteSqlRaw("UPDATE tb_sto_pay_log SET status=@status,update_time=@update_time WHERE id=@id", entity);

                    return CallResult.Ok(
                        new QueryRemotePayOutputDto
                        {
                            totalAmount = output.totalAmount,
                            errCode = output.errCode,
                            errMsg = output.errMsg,
                            status = output.status
                        });
                }
            }
            else
            {
                // A non-SUCCESS errCode marks the log failed, with errMsg saved as reason.
                entity.reason = output.errMsg;
                entity.status = (int)EnumStorePayLogStatus.支付失败;
                entity.update_time = DateTime.Now;
                _repository.ExecuteSqlRaw("UPDATE tb_sto_pay_log SET status=@status,update_time=@update_time,reason=@reason WHERE id=@id", entity);

                return CallResult.Fail<QueryRemotePayOutputDto>(output.errMsg);
            }
        }

        /// <summary>
        /// 上传微信电子小票
        /// </summary>
        /// <param name="orgId">微软体系ID</param>
        /// <param name="orderNo">订单号</param>
        /// <returns></returns>
        public async Task<CallResult> UploadWeChatCodeShoppingReceiptsAsync(Guid orgId, string orderNo)
        {
            // An empty order number returns a failed result, whereas a missing paid log throws.
            if(string.IsNullOrEmpty(orderNo))
            {
                return CallResult.Fail("订单号不能为空", EnumStateCode.FAIL);
            }
            // Needs the log of this order number in the success state. The lookup is not limited
            // to one store and expects at most one such row.
            var entity = await _storePayLogRepository.AsTracking().SingleOrDefaultAsync(x => x.source_biz_no == orderNo && x.status == (int)EnumStorePayLogStatus.支付成功);
            if(entity==null)
            {
                throw new BRIVELINException("订单不存在", EnumStateCode.FAIL);
            }
            var payChannel = new ChinaUMSPayChannel();
            var paySetting = GetPaySetting(entity.store_id, entity.terminal_code);
            if (paySetting == null)
            {
                throw new BRIVELINException("支付配置不存在", EnumStateCode.FAIL);
            }
            payChannel.InitApp(paySetting.app_id, paySetting.app_key);
            // openid and transaction_id come from thirdparty_buyer_id and thirdparty_order_id,
            // which the success branches of ScanCodePayOrderAsync, QueryPayAsync and
            // QueryRemotePayAsync fill. transaction_mchid is the merchant code saved on the log,
            // and the jump path opens the order detail page with the order number as no.
            UploadShoppingReceiptsInputDto input = new UploadShoppingReceiptsInputDto
            {
                openid = entity.thirdparty_buyer_id,
                transaction_id = entity.thirdparty_order_id,
                transaction_mchid = entity.merchant_code,
                jump_info =new UploadShoppingReceiptsJumpInfo { 
                    merchant_appid= AppConst.MallXCXAppId(orgId),
                    merchant_path = $"pages/index/erp_order_detail/index?no={ entity.source_biz_no }"
                }
            };
            _logger.LogInformation($"上传微信电子小票请求[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(input));
            var output = await payChannel.UploadShoppingReceiptsAsync(input);
            _logger.LogInformation($"上传微信电子小票响应[{entity.source_biz_no}]：" + JsonConvert.SerializeObject(output));

            // Only respCode 200 counts as uploaded; any other code returns a failed result with
            // respDesc appended.
            if (output.respCode=="200")
            {
                return CallResult.Ok();
            }
            else
            {
                return CallResult.Fail("上传微信小程序电子小票出错:"+output.respDesc, EnumStateCode.FAIL);
            }
        }
    }
}
