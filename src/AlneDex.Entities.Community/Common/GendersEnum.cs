/*
 * Two gender values; User.Gender is nullable, so unknown stays null.
 */
namespace AlneDex.Entities.Community.Common
{
    public enum GendersEnum
    {
        Male,
        Female
    }
}
