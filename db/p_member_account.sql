-- T-SQL, for each tenant's SQL Server database (no server here runs it): the member's wallet
-- account, read by MemberManager.EWalletChangeBalanceV1/V2 as "execute [dbo].[p_member_account] @user_id".
CREATE PROCEDURE [dbo].[p_member_account]
    @user_id BIGINT
AS
BEGIN
    SET NOCOUNT ON;
    SELECT user_id, balance AS amount FROM tb_mbr_card_user WHERE user_id = @user_id;
END
GO
