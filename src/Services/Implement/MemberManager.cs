/*
 * Changes a member's stored-value balance and publishes account change messages. Both
 * EWalletChangeBalance methods read the current balance from the p_member_account procedure and
 * pass it to CheckAndSetEWalletPayEntity, which validates the request and builds a funds-flow row
 * and a trade record. The flow row is inserted first so the trade record can link to its id, and
 * then tb_mbr_card_user.balance is shifted by the signed amount. V2 works through the injected
 * repositories, while V1 runs every command on a connection and transaction supplied by the
 * caller. UpdateMbrACAccount instead publishes a CAP message for a tenant.
 */
using System.Data;
using Autofac;
using Dapper;
using BRIVELIN.Common.Base.Cap;
using BRIVELIN.Common.Base.Helpers;
using BRIVELIN.Common.Base.Models;
using BRIVELIN.Common.Base.Models.Dtos.Cap;
using BRIVELIN.Common.Base.Models.Dtos.Member;
using BRIVELIN.Common.Base.Models.Entitys.Member;
using BRIVELIN.Common.Base.Services.Interface;
using BRIVELIN.Core.Dependency;
using BRIVELIN.Core.Domain;
using BRIVELIN.Core.Exceptions;
using BRIVELIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Logging;

namespace BRIVELIN.Common.Base.Services.Implement;

public class MemberManager : IMemberManager, IDependency
{
    private readonly IRepository _repository;
    private readonly IRepository<UserTradeRecord, long> _userTradeRecordRepository;
    private readonly IRepository<UserFundsFlow, long> _userFundsFlowRepository;
    private readonly ILogger<MemberManager> _logger;

    public MemberManager(IRepository repository, IRepository<UserTradeRecord, long> userTradeRecordRepository, IRepository<UserFundsFlow, long> userFundsFlowRepository, ILogger<MemberManager> logger)
    {
        _repository = repository;
        _userTradeRecordRepository = userTradeRecordRepository;
        _userFundsFlowRepository = userFundsFlowRepository;
        _logger = logger;
    }
    /// <summary>
    /// Validates the request against a balance the caller has already read, and builds the two
    /// unsaved entities; every invalid case throws. trade_type -1 is a payment and 1 is a refund. A
    /// payment needs a non-zero balance that covers the amount: with a balance of 100, paying 30
    /// passes and leaves 70, while paying 120 throws.
    /// </summary>
    private CallResult<Tuple<UserFundsFlow, UserTradeRecord>> CheckAndSetEWalletPayEntity(decimal userBalance, EwalletBalanceChangeInputDto inputDto)
    {
        if (inputDto == null)
        {
            throw new BRIVELINException("CheckAndSetEWalletPayEntity未传入正确参数");
        }
        if (inputDto.trade_type != 1 && inputDto.trade_type != -1)
        {
            throw new BRIVELINException("CheckAndSetEWalletPayEntity未传入正确参数交易类型不正确");
        }
        if (inputDto.biz_id <= 0 || string.IsNullOrEmpty(inputDto.biz_no))
        {
            throw new BRIVELINException("CheckAndSetEWalletPayEntity未传入正确参数业务数据错误");

        }
        if (inputDto.pay_amount == 0)
        {
            throw new BRIVELINException("CheckAndSetEWalletPayEntity未传入正确参数支付金额不可为0");
        }

        if (inputDto.trade_type == -1) // 如果为支付
        {
            //余额不可等于0 或 余额不足
            if (userBalance == 0 || userBalance - inputDto.pay_amount < 0)
            {
                throw new BRIVELINException(EnumStateCode.会员余额不足); 
            }
        }

        var flowEntity = new UserFundsFlow()
        {
            user_id = inputDto.user_id,
            store_id = inputDto.store_id,
            pay_method = (int)EnumPayMethod.会员储值卡,
            serial_no = CreateNo19(inputDto.trade_type == -1 ? "U" : "E"),
            order_no = inputDto.biz_no,
            trade_no = string.IsNullOrEmpty(inputDto.trade_no) ? inputDto.biz_no : inputDto.trade_no,
            trade_type = inputDto.trade_type,
            amount = inputDto.pay_amount,
            balance = userBalance - (inputDto.trade_type == -1 ? inputDto.pay_amount : -inputDto.pay_amount), //扣继续减 退增
            biz_type = inputDto.biz_type,
            biz_id = inputDto.biz_id,
            is_enable = true,
            is_freeze = false,
            created_date = DateTime.Now,
            trade_source = inputDto.trade_source
        };
        // This check applies to both trade types, while the earlier balance check only covers
        // payments.
        if(flowEntity.balance < 0)
        {
            throw new BRIVELINException("电子钱包变更后余额不可小于0");
        }
        string content = "";
        // Maps trade_source to a channel label. Codes outside this list leave the label empty, so
        // the content then starts directly with the action word.
        switch (inputDto.trade_source)
        {
            case 1:
                content = "线下POS订单";
                break;
            case 2:
                content = "咖啡POS订单";
                break;
            case 5:
                content = "小程序订单";
                break;
            case 10:
                content = "App订单";
                break;
            case 15:
                content = "H5订单";
                break;
            case 20:
                content = "商米机订单";
                break;
            case 25:
                content = "管理后台";
                break;
            case 200:
                content = "商城后台";
                break;
        }

        content += inputDto.trade_type == -1 ? "支付" : "退款";

        // Content is the channel, the action, a pipe and the remarks. For example, trade_source 5
        // with trade_type -1 gives 小程序订单支付| followed by the remarks.
        var tradeRecord = new UserTradeRecord()
        {
            user_id = inputDto.user_id,
            order_no = inputDto.biz_no,
            pay_method = flowEntity.pay_method,
            serial_no = flowEntity.serial_no,
            trade_type = inputDto.trade_type,
            biz_type = inputDto.biz_type,
            created_date = DateTime.Now,
            amount = inputDto.pay_amount,
            content = content + "|" + inputDto.remarks,
        };
        return CallResult.Ok(new Tuple<UserFundsFlow, UserTradeRecord>(flowEntity, tradeRecord));
    }

    /// <summary>
    /// 电子钱包余额变化 v2 注意：必须被外部事务管理
    /// </summary>
    /// <param name="inputDto"></param>
    /// <returns></returns>
    /// <exception cref="BRIVELINException"></exception>
    public CallResult EWalletChangeBalanceV2(EwalletBalanceChangeInputDto inputDto)
    {
        decimal userBalance = 0;
        // The balance comes from the amount column of the first row. With no rows the balance
        // stays 0, so any payment is then rejected by the check.
        using var accountDt = _repository.SqlQuery("execute [dbo].[p_member_account] @user_id", new { user_id = inputDto.user_id });
        if (accountDt.Rows.Count > 0)
        {
            userBalance = decimal.Parse(accountDt.Rows[0]["amount"].ToString());
        }
        var check = CheckAndSetEWalletPayEntity(userBalance, inputDto);
        if (!check.Success)
        {
            throw new BRIVELINException(check.Message, check.Code);
        }
        var flowEntity = check.Data.Item1;
        var tradeRecord = check.Data.Item2;
        // The flow row is saved first because the trade record stores its id in flow_id.
        _userFundsFlowRepository.Insert(flowEntity);

        tradeRecord.flow_id = flowEntity.id;
        _userTradeRecordRepository.Insert(tradeRecord);
        // The stored balance is adjusted in place with +=, by minus the amount for a payment and
        // plus the amount for a refund, rather than being set to the balance computed on the flow
        // row.
        _repository.ExecuteSqlRaw("update tb_mbr_card_user set balance += @amount where user_id=@user_id ", new { amount = inputDto.trade_type == -1 ? -flowEntity.amount : flowEntity.amount, user_id = inputDto.user_id });
        return CallResult.Ok(flowEntity, null, EnumStateCode.OK);
    }

    /// <summary>
    /// 电子钱包余额变化 v1 注意：外部传入事务，业务事务与钱包变更事务要一致
    /// 此方法推荐使用，用于保障业务数据跟钱包余额同一个事务
    /// </summary>
    /// <param name="connection"></param>
    /// <param name="transaction"></param>
    /// <param name="inputDto"></param>
    /// <exception cref="BRIVELINException"></exception>
    public CallResult EWalletChangeBalanceV1(IDbConnection connection, IDbTransaction transaction, EwalletBalanceChangeInputDto inputDto)
    {
        decimal userBalance = 0;
        using (DataTable dt = new DataTable())
        {
            // Every command passes the caller's transaction. The balance read, both inserts and
            // the update therefore commit or roll back together with the caller's own business
            // writes.
            using (var sdr = connection.ExecuteReader("execute [dbo].[p_member_account] @user_id", new { user_id = inputDto.user_id }, transaction))
            {
                dt.Load(sdr);
                if (dt.Rows.Count > 0)
                {
                    userBalance = decimal.Parse(dt.Rows[0]["amount"].ToString());
                }
            }
        }

        var check = CheckAndSetEWalletPayEntity(userBalance, inputDto);
        if (!check.Success)
        {
            throw new BRIVELINException(check.Message, check.Code);
        }
        var flowEntity = check.Data.Item1;
        var tradeRecord = check.Data.Item2;
        // ExecInsert returns the new key, which is written back onto the entity so the trade
        // record can reference it.
        flowEntity.id = SqlHelper.ExecInsert(flowEntity, connection, transaction);
        tradeRecord.flow_id = flowEntity.id;
        SqlHelper.ExecInsert(tradeRecord, connection, transaction);
        connection.Execute("update tb_mbr_card_user set balance += @amount where user_id=@user_id ", new { amount = inputDto.trade_type == -1 ? -flowEntity.amount : flowEntity.amount, user_id = inputDto.user_id }, transaction);

        return CallResult.Ok(flowEntity, null, EnumStateCode.OK);
    }

    // 异步修改会员电子账户
    public void UpdateMbrACAccount(Guid orgId, int type, long user_id, decimal amount, string order_no, string remark)
    {
        // Failures are logged and rethrown, so the caller knows the change message was not
        // published.
        try
        {
            // The publisher is resolved from a fresh child scope of the global container, and that
            // scope is disposed when the method ends.
            using var scope = IocManager.Container.BeginLifetimeScope();
            var capPublisher = scope.Resolve<DotNetCore.CAP.ICapPublisher>();
            // The payload is wrapped for the tenant identified by orgId before it is published on
            // the account.storevaluecard.change topic.
            var publishMsg = TenantCapMsgFactory.Create(orgId, new { user_id, amount, type, order_no, remark });
            capPublisher.PublishWrap("account.storevaluecard.change", publishMsg);
        }
        catch (Exception ex)
        {
            _logger.LogError("更新会员储值卡账户发生错误:" + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Returns the prefix, a 14-digit time down to hundredths of a second, and 5 random digits,
    /// which makes 20 characters for a one-letter prefix. Numbers created in the same hundredth of
    /// a second differ only in the random part.
    /// </summary>
    private static string CreateNo19(string prefix)
    {
        var now = DateTime.Now.ToString("yyMMddHHmmssff");
        var randomNo = GetRandomNum(5);
        return prefix + now + randomNo;
    }

    /// <summary>
    /// 生成指定位数数字的随机数
    /// </summary>
    /// <param name="len"></param>
    /// <returns></returns>
    private static string GetRandomNum(int len)
    {
        // The shared generator is seeded once, so calls made in the same tick still get
        // different digits.
        var random = Random.Shared;
        string code = "";
        // Digits are appended as text, so leading zeros survive; for example, len 5 can give
        // 00731.
        for (int i = 0; i < len; i++)
        {
            code += random.Next(0, 10).ToString();
        }
        return code;
    }

}
