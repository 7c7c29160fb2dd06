using BRIVELIN.Common.Base.Models.Dtos.Member;
using BRIVELIN.Core.Domain;
using System;
using System.Data;

namespace BRIVELIN.Common.Base.Services.Interface
{
    /// <summary>
    /// 会员管理
    /// </summary>
    public interface IMemberManager
    {
        CallResult EWalletChangeBalanceV2(EwalletBalanceChangeInputDto inputDto);

        /// <summary>
        /// V1 takes the caller's connection and transaction, so the balance change can join work
        /// already open. V2 takes neither.
        /// </summary>
        CallResult EWalletChangeBalanceV1(IDbConnection connection, IDbTransaction transaction, EwalletBalanceChangeInputDto inputDto);

        void UpdateMbrACAccount(Guid orgId, int type, long user_id, decimal amount, string order_no, string remark);
    }
}
