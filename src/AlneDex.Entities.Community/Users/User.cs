/*
 * Describes one user as the extract writes it to XML. OldId keeps the source identifier, and the
 * culture, language, country and time zone fields hold the user's region. Contact holds addresses
 * and numbers, UsersAccess holds the user's sign-ins, and ListToMigration holds company
 * memberships or roles. Gender is nullable, so a missing source value stays null instead of
 * falling back to the enum's first value, Male.
 */
using AlneDex.Entities.Community.Common;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Common;

namespace AlneDex.Entities.Community.Users
{
    public class User
    {
        public string OldId { get; set; }
        public string DisplayName { get; set; }
        public string CompleteName { get; set; }
        public GendersEnum? Gender { get; set; }
        public string CultureCode { get; set; }
        public string LanguageCode { get; set; }
        public string CountryCode { get; set; }
        public string CountryVersion { get; set; }
        public string CountryNorm { get; set; }
        public string CAT { get; set; }
        public string TimeZoneRefDataCode { get; set; }
        public string DefaultMarketplaceConfiguration { get; set; }
        public string SecurityQuestion { get; set; }
        public string SecurityAnswer { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public Contact Contact { get; set; }
        public EntityList<UserAccess> UsersAccess { get; set; }
        public EntityList<ListToMigration> ListToMigration { get; set; }
    }
}
