/*
 * Root wrapper whose UserList is serialized as one XML document.
 */
using Fenlalio.CommonLibrary.Entities;

namespace AlneDex.Entities.Community.Users
{
    public class UsersToMigration
    {
        public EntityList<User> UserList { get; set; }
    }
}
