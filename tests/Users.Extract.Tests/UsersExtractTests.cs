/*
 * Integration tests that run the Users Extract on the shared Script and check its output: the XML
 * files under UsersExtract, the console text and the log file. Each test creates fresh ExtractRun
 * instances, each with its own folder, and may edit the copied config or Resources before Run.
 * Read deserializes a written file into the entity types with XmlSerializer, and Hash recomputes
 * expected passwords.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using AlneDex.Entities.Community.Common;
using AlneDex.Entities.Community.Users;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Certificatekb;
using Xunit;

namespace Users.Extract.Tests
{
    public class UsersExtractTests
    {
        private const string Users = "UsersExtract/Users/Users";
        private const string Log = "UsersExtract/Logs/Users Extract Log.txt";

        // U1: Spanish, two certificates, two companies, two roles; U2: no country, no gender, nothing else
        private const string Script = @"
CREATE TABLE tblUsers (gidUserGUID TEXT, strUser TEXT, chrUserPassword TEXT, strUserName TEXT, intUserGender INTEGER,
    countryStr TEXT, CAT TEXT, strUserPhone TEXT, strUserEmail TEXT, strUserFax TEXT, strUserAddress TEXT,
    strUserPostalCode TEXT, strUserPostalLocal TEXT);
CREATE TABLE tblUserCertificates (gidUserGUID TEXT, vbiDigitalCertificateObject BLOB);
CREATE TABLE tblUserEntities (gidUserGUID TEXT, gidEntRegGUID TEXT, bitMainUser INTEGER);
CREATE TABLE tblUserRoles (gidUserGUID TEXT, gidEntRegGUID TEXT, lngRoleId INTEGER, lngProductId INTEGER);
INSERT INTO tblUsers VALUES
    ('U1', 'mgarcia', 'Sol2011', 'María García', 2, 'ES', NULL, '+34911', 'm@example.es', NULL, 'Calle Mayor 1', '28013', 'Madrid'),
    ('U2', 'asmith', 'secret', 'Alex Smith', NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL);
INSERT INTO tblUserCertificates VALUES ('U1', X'0102'), ('U1', X'0A0B0C');
INSERT INTO tblUserEntities VALUES ('U1', 'C1', 1), ('U1', 'C2', 0);
INSERT INTO tblUserRoles VALUES ('U1', 'C1', 1, 10), ('U1', 'C2', 3, 20);";

        [Fact]
        public void UsersAndCertificates()
        {
            var run = new ExtractRun();
            run.Run(Script);

            List<User> users = Read<UsersToMigration>(run, Users).UserList;
            // The users come back in source order, which the positional indexing below relies on.
            Assert.Equal(new[] { "U1", "U2" }, users.Select(user => user.OldId));
            User spanish = users[0], plain = users[1];
            // U1 has country ES and gender code 2, and is expected to get Spanish culture and
            // language codes, Romance Standard Time and Female.
            Assert.Equal(("es-ES", "es-ES", "ES", "Romance Standard Time", (GendersEnum?)GendersEnum.Female, "Default"),
                (spanish.CultureCode, spanish.LanguageCode, spanish.CountryCode, spanish.TimeZoneRefDataCode, spanish.Gender, spanish.DefaultMarketplaceConfiguration));
            // U2 has no country, so the expected values are the Portuguese fallback and GMT
            // Standard Time; a NULL gender stays null.
            Assert.Equal(("pt-PT", "pt-PT", "PT", "GMT Standard Time", (GendersEnum?)null),
                (plain.CultureCode, plain.LanguageCode, plain.CountryCode, plain.TimeZoneRefDataCode, plain.Gender));
            // Province is filled from the postal locality column; a NULL fax stays null.
            Assert.Equal(("María García", "m@example.es", "+34911", null, "Calle Mayor 1", "28013", "Madrid"),
                (spanish.CompleteName, spanish.Contact.EmailAddress, spanish.Contact.PhoneNumber, spanish.Contact.FaxNumber, spanish.Contact.StreetAddress, spanish.Contact.ZipCode, spanish.Contact.Province));

            // The Internal access comes first, then one DigitalCertificate access per certificate
            // row; U2, with no certificates, has only Internal.
            Assert.Equal(new[] { AccessTypesEnum.Internal, AccessTypesEnum.DigitalCertificate, AccessTypesEnum.DigitalCertificate }, spanish.UsersAccess.Select(access => access.AccessType));
            Assert.Equal(("mgarcia", Hash("Sol2011")), (spanish.UsersAccess[0].UserName, spanish.UsersAccess[0].Password));
            Assert.Equal(new[] { AccessTypesEnum.Internal }, plain.UsersAccess.Select(access => access.AccessType));

            var certificates = Read<EntityList<BusinessCertificate>>(run, "UsersExtract/UsersCertificates/UsersCertificates");
            Assert.Equal(new[] { new byte[] { 1, 2 }, new byte[] { 10, 11, 12 } }, certificates.Select(certificate => certificate.BinaryData));
            // Certificate bytes are written to a separate file; each certificate access keeps only
            // the Id, which must match that file's entries in order.
            Assert.Equal(certificates.Select(certificate => certificate.Id), spanish.UsersAccess.Skip(1).Select(access => access.Certificate.Id));
        }

        [Fact]
        public void MembershipsAndRolesPerUser()
        {
            var run = new ExtractRun();
            string console = run.Run(Script);

            Assert.Contains("(4 Roles Extracted)", console);
            // U2 has no memberships or roles, yet must still be listed, shown as 'U2: '.
            Assert.Equal(new[] { "U1: C1 True, C2 False", "U2: " },
                Read<UsersToMigration>(run, "UsersExtract/UsersMemberships/UsersMembership").UserList
                    .Select(user => user.OldId + ": " + string.Join(", ", user.ListToMigration.Select(list => list.CompanyId + " " + list.MainUser))));
            Assert.Equal(new[] { "U1: C1 1 10, C2 3 20", "U2: " },
                Read<UsersToMigration>(run, "UsersExtract/UsersRoles/UsersRoles").UserList
                    .Select(user => user.OldId + ": " + string.Join(", ", user.ListToMigration.Select(list => list.EntRegGUID + " " + list.RoleId + " " + list.ProductId))));

            // past 100000 records the roles are still one document
            var many = new ExtractRun();
            // The recursive CTE adds role rows 1 to 100000 for U2; with the Script's two rows that
            // totals 100002.
            many.Run(Script + @"
INSERT INTO tblUserRoles WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 100000) SELECT 'U2', 'C1', i, 10 FROM n;");
            Assert.Equal(100002, Read<UsersToMigration>(many, "UsersExtract/UsersRoles/UsersRoles").UserList.Sum(user => user.ListToMigration.Count));
        }

        [Fact]
        public void DefaultPasswordAndContactSettings()
        {
            // This connection string uses Data Source, Initial Catalog, User ID and Password
            // instead of the default's Server, Database, UID and PWD, and the connection test must
            // still pass.
            var run = new ExtractRun(new Dictionary<string, string>
            {
                ["UserDefaultPassword"] = "true",
                ["DefaultPassword"] = "{0}#2026",
                ["LoadDefaultValues"] = "true",
                ["DefaultEmail"] = "migration@example.com",
                ["DefaultContactNumber"] = "999",
            }, "Data Source=localhost,{0};Initial Catalog=ecdbqual;User ID=sa;Password=test");
            Assert.Contains("Testing Database Connection - Successfull", run.Run(Script));

            User user = Read<UsersToMigration>(run, Users).UserList[0];
            // With UserDefaultPassword on, the stored password is not used; the hash is of
            // DefaultPassword with {0} replaced by the user name.
            Assert.Equal(Hash("mgarcia#2026"), user.UsersAccess[0].Password);
            // LoadDefaultValues replaces U1's own email and phone too, and fills mobile and fax
            // with DefaultContactNumber.
            Assert.Equal(("migration@example.com", "999", "999", "999"), (user.Contact.EmailAddress, user.Contact.PhoneNumber, user.Contact.MobilePhone, user.Contact.FaxNumber));
        }

        [Fact]
        public void LogHoldsTheConsoleAndAbortsSayWhy()
        {
            var good = new ExtractRun();
            string console = good.Run(Script);
            Assert.Contains("Testing Database Connection - Successfull", console);
            Assert.Contains("Finished Users Extract", console);
            // The log file must equal the whole console output exactly.
            Assert.Equal(console, File.ReadAllText(Path.Combine(good.Folder, Log)));

            var missing = new ExtractRun();
            File.Delete(Path.Combine(missing.Folder, "Resources/queryGetRoles.txt"));
            console = missing.Run(Script);
            Assert.Contains("Users Extract Aborted!\nSystem.Exception: File 'queryGetRoles.txt' does not exist in the Resources folder", console);
            Assert.Equal(console, File.ReadAllText(Path.Combine(missing.Folder, Log)));

            var typo = new ExtractRun();
            // A misspelt table name reaches the server, and its error returns to the program as a
            // SqlException carrying SQLite's message.
            File.WriteAllText(Path.Combine(typo.Folder, "Resources/queryGetRoles.txt"), "SELECT gidUserGUID FROM tblUserRole");
            console = typo.Run(Script);
            Assert.Contains("Users Extract Aborted!\nSystem.Data.SqlClient.SqlException (0x80131904): SQLite Error 1: 'no such table: tblUserRole'", console);

            var offline = new ExtractRun();
            // With null no server is started, so the connection test fails; the expected text
            // joins 'Connection' and the abort message with no line break between them.
            console = offline.Run(null);
            Assert.Contains("Testing Database ConnectionUsers Extract Aborted!\nSystem.Data.SqlClient.SqlException", console);
            Assert.Equal(console, File.ReadAllText(Path.Combine(offline.Folder, Log)));
        }

        private static T Read<T>(ExtractRun run, string path)
        {
            using (Stream stream = File.OpenRead(Path.Combine(run.Folder, path)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        private static string Hash(string text)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }
    }
}
