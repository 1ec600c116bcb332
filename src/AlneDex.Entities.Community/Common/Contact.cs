/*
 * Holds a user's contact details as independent, nullable strings with no validation;
 * UsersExtractTests reads EmailAddress, the phone numbers, FaxNumber, StreetAddress, ZipCode and
 * Province back from the written XML.
 */
namespace AlneDex.Entities.Community.Common
{
    public class Contact
    {
        public string EmailAddress { get; set; }
        public string PhoneNumber { get; set; }
        public string MobilePhone { get; set; }
        public string FaxNumber { get; set; }
        public string StreetAddress { get; set; }
        public string ZipCode { get; set; }
        public string State { get; set; }
        public string Province { get; set; }
        public string SecuritySMSNumber { get; set; }
    }
}
