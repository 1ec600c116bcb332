/*
 * One company link per user: memberships use CompanyId and MainUser, roles use EntRegGUID, RoleId
 * and ProductId.
 */
namespace AlneDex.Entities.Community.Users
{
    public class ListToMigration
    {
        public string CompanyId { get; set; }
        public bool MainUser { get; set; }
        public string EntRegGUID { get; set; }
        public int RoleId { get; set; }
        public int ProductId { get; set; }
    }
}
