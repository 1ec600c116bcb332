/*
 * One sign-in of a user; tests expect the Internal entry to carry UserName and a Base64 SHA-256
 * Password hash, and each DigitalCertificate entry a Certificate whose Id matches the certificates
 * file.
 */
using AlneDex.Entities.Community.Common;
using Fenlalio.CommonLibrary.Entities.Certificatekb;
using Fenlalio.CommonLibrary.Entities.Common;

namespace AlneDex.Entities.Community.Users
{
    public class UserAccess
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsConfirmed { get; set; }
        public BaseStateEnum ActivationState { get; set; }
        public AccessTypesEnum AccessType { get; set; }
        public BusinessCertificate Certificate { get; set; }
    }
}
