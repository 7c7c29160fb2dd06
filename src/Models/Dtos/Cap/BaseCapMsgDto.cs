/*
 * Base message payload carrying the tenant id that selects the scope.
 */
namespace BRIVELIN.Common.Base.Models.Dtos.Cap
{
    public class BaseCapMsgDto
    {
        public Guid org_id { get; set; }
    }
}
