/*
 * Lists the two access kinds a UserAccess entry can carry.
 */
namespace AlneDex.Entities.Community.Common
{
    public enum AccessTypesEnum
    {
        Internal,
        DigitalCertificate
    }
}
