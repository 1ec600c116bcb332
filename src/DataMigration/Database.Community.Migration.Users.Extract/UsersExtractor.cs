/*
 * Extracts users from the SQL Server database named by the "ecdbqual" connection string and writes
 * them as XML files: users with a separate certificates file, then memberships, then roles.
 * Process first calls DataAccessBase, which tests the shared static qualConnection and sets its
 * connection string, and then runs the three extractors in turn. Each extractor opens and closes
 * that one connection around a SqlDataAdapter fill, using a query read from the Resources folder.
 * Rows of one user must be adjacent, because users are built by comparing each row's gidUserGUID
 * with the previous row's.
 */
using System;
using System.Linq;
using AlneDex.Entities.Community.Users;
using Fenlalio.CommonLibrary.Entities;
using Fenlalio.CommonLibrary.Entities.Certificatekb;
using Fenlalio.CommonLibrary.Entities.Common;
using Fenlalio.CommonLibrary.Helpers;
using Fenlalio.CommonLibrary.Serialization;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using AlneDex.Entities.Community.Common;




namespace AlneDex.Database.Community.Migration.Users.Extract
{
    class UsersExtractor
    {
        /// <summary>
        /// Shared by every extract method, each of which opens it, fills a DataTable and closes it
        /// again, so these calls must not overlap.
        /// </summary>
        protected static SqlConnection qualConnection = new SqlConnection();
        private static string TABLE_VERSION = "";

        /// <summary>
        /// Tests the connection and then leaves qualConnection closed, with its connection string
        /// set. An open failure throws here, so Process stops before any file is created.
        /// </summary>
        private static void DataAccessBase(TextWriter logOutput)
        {
            var connectionString = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["ecdbqual"].ConnectionString);
            connectionString.Remove("Connection Timeout");

            qualConnection.ConnectionString = connectionString.ConnectionString;

            logOutput.Write("Testing Database Connection");
            qualConnection.Open();
            // A disposed SqlConnection cannot be reopened, which is why a new instance is assigned
            // right after.
            qualConnection.Dispose();
            logOutput.WriteLine(" - Successfull");
            qualConnection = new SqlConnection();
            qualConnection.ConnectionString = ConfigurationManager.ConnectionStrings["ecdbqual"].ConnectionString;
        }

		/// <summary>
		/// Each step times itself with DateTime.Now and logs the elapsed TimeSpan. DataAccessBase
		/// must run first, because the extractors rely on the connection string it sets.
		/// </summary>
		public void Process(TextWriter logOutput)
		{
            UsersExtractor.DataAccessBase(logOutput);
            DateTime dtTimeInitial = DateTime.Now;
			logOutput.Write("Extracting Users to file... ");

			UsersToMigration userList = UsersExtractor.GetUserData(logOutput);
			// File.Create overwrites any existing "Users" file, which has no extension, in the
			// configured directory. GetUserData has already written the certificates file by the
			// time this runs.
			using (Stream xmlStream = File.Create(string.Format(@"{0}/{1}", ConfigurationManager.AppSettings["UsersDirectory"], "Users")))
				userList.SerializeToXml(xmlStream);

			logOutput.WriteLine(string.Format("- Finished ({0})", DateTime.Now.Subtract(dtTimeInitial)));


            dtTimeInitial = DateTime.Now;
			logOutput.Write("Extracting Users Memberships to file... ");

            UsersToMigration usersMembership = UsersExtractor.GetUsersMembership(logOutput);

            using (Stream xmlStreamM = System.IO.File.Create(String.Format(@"{0}/{1}", ConfigurationManager.AppSettings["UsersMembershipsDirectory"], "UsersMembership")))
            {
                usersMembership.SerializeToXml(xmlStreamM);
            }

            logOutput.WriteLine(string.Format("- Finished ({0})", DateTime.Now.Subtract(dtTimeInitial)));


            dtTimeInitial = DateTime.Now;
            logOutput.Write("Extracting Users Roles to file... ");

            // The roles extractor writes straight into this stream in chunks, so the stream is
            // passed in and its return value is not used.
            using (Stream xmlStreamR = System.IO.File.Create(String.Format(@"{0}/{1}", ConfigurationManager.AppSettings["UsersRolesDirectory"], "UsersRoles")))
            {
                UsersExtractor.GetUsersRoles(logOutput, xmlStreamR);
            }

            logOutput.WriteLine(string.Format("- Finished ({0})", DateTime.Now.Subtract(dtTimeInitial)));
		}

		/// <summary>
		/// Walks the rows in order. A row with a new gidUserGUID starts a User with its profile,
		/// contact and password access. Following rows with the same GUID only add
		/// digital-certificate accesses. Certificates are also collected into listCert and written
		/// to their own file. An empty result gives an empty UserList and an empty certificates
		/// list.
		/// </summary>
		private static UsersToMigration GetUserData(TextWriter logOutput)
		{
            // c counts every row, including the extra certificate rows of a user already seen, not
            // distinct users.
            int c = 0;

            qualConnection.Open();

            SqlCommand query = qualConnection.CreateCommand();

            DataTable dt = new DataTable();

            query.CommandText = UsersExtractor.ReadQuery("queryGetUsers.txt");

            SqlDataAdapter adapter = new SqlDataAdapter(query);
            adapter.Fill(dt);
            qualConnection.Close();

            UsersToMigration allUsers = new UsersToMigration();
            allUsers.UserList = new EntityList<User>();
            EntityList<BusinessCertificate> listCert = new EntityList<BusinessCertificate>();
            User user = null;
            UserAccess userAccess = null;
            string standardTimeZone = "GMT Standard Time";
            string standardSpain = "Romance Standard Time";

            for (int i=0; i<dt.Rows.Count; i++)
            {
                // Both sides go through ToString, so DBNull GUIDs compare as empty strings. Two
                // users are merged only if their rows are adjacent.
                if (i == 0 || dt.Rows[i]["gidUserGUID"].ToString() != dt.Rows[i-1]["gidUserGUID"].ToString())
                {
                    if (user != null)
                    {
                        // The GUID changed, so the user built from the earlier rows is complete.
                        // On the first row user is still null and nothing is added.
                        allUsers.UserList.Add(user);
                    }

                    user = new User();
                    user.OldId = Convert.ToString(dt.Rows[i]["gidUserGUID"]);
                    user.DefaultMarketplaceConfiguration = ConfigurationManager.AppSettings["DefaultMarketplaceConfiguration"];
                    user.UsersAccess = new EntityList<UserAccess>();
                    // Culture and language receive the same value; for example "ES" gives "es-ES"
                    // for both, and an empty country gives "pt-PT".
                    user.CultureCode = ParseCountryToCulture(Convert.ToString(dt.Rows[i]["countryStr"]));
                    user.LanguageCode = ParseCountryToCulture(Convert.ToString(dt.Rows[i]["countryStr"]));
                    if (Convert.ToString(dt.Rows[i]["CAT"]).Length > 0)
                    {
                        user.CAT = Convert.ToString(dt.Rows[i]["CAT"]);
                    }
                    // An empty country falls back to "PT", which matches the "pt-PT" culture
                    // chosen above for the same case.
                    user.CountryCode = Convert.ToString(dt.Rows[i]["countryStr"]).Length > 0 ? Convert.ToString(dt.Rows[i]["countryStr"]) : "PT";
                    user.CountryVersion = "2";
                    user.CountryNorm = "ISO 3166";
                    // Only exactly "ES" gets Romance Standard Time. Every other value, including
                    // "AD" (which maps to es-ES culture) and an empty country, gets GMT Standard
                    // Time.
                    user.TimeZoneRefDataCode = Convert.ToString(dt.Rows[i]["countryStr"]).Length > 0 && Convert.ToString(dt.Rows[i]["countryStr"]) == "ES" ? standardSpain : standardTimeZone;

                    // user access
                    userAccess = new UserAccess();
                    userAccess.UserName = Convert.ToString(dt.Rows[i]["strUser"]);
                    // When UserDefaultPassword is true, DefaultPassword is used as a format string
                    // with {0} replaced by the user name before hashing. Otherwise the stored
                    // chrUserPassword is hashed. A missing setting converts to false.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["UserDefaultPassword"]))
                    {
                        userAccess.Password = SignatureHelper.PasswordHash(String.Format(ConfigurationManager.AppSettings["DefaultPassword"], userAccess.UserName));
                    }
                    else
                    {
                        userAccess.Password = SignatureHelper.PasswordHash(Convert.ToString(dt.Rows[i]["chrUserPassword"]));
                    }
                    userAccess.IsConfirmed = true;
                    userAccess.ActivationState = BaseStateEnum.Active;
                    userAccess.AccessType = AccessTypesEnum.Internal;
                    user.UsersAccess.Add(userAccess);

                    // A certificate access is added whenever the column is non-null. A zero-length
                    // array still adds the access, only without a Certificate.
                    if (!dt.Rows[i].IsNull("vbiDigitalCertificateObject"))
                    {
                        userAccess = new UserAccess();
                        userAccess.IsConfirmed = true;
                        userAccess.ActivationState = BaseStateEnum.Active;
                        userAccess.AccessType = AccessTypesEnum.DigitalCertificate;

                        byte[] certificateData = (byte[])dt.Rows[i]["vbiDigitalCertificateObject"];
                        if (certificateData.Length > 0)
                        {
                            // Id is the row index, which is unique across the whole extract. The
                            // same object is placed in listCert, so the certificates file and the
                            // user share the Id.
                            userAccess.Certificate = new BusinessCertificate { Id = i, BinaryData = certificateData };
                            listCert.Add(userAccess.Certificate);
                        }

                        user.UsersAccess.Add(userAccess);
                    }

                    
                    user.DisplayName = user.CompleteName = Convert.ToString(dt.Rows[i]["strUserName"]);
                    user.ActivationState = BaseStateEnum.Active;

                    // gender
                    if (Convert.ToString(dt.Rows[i]["intUserGender"]).Length > 0)
                    {
                        if (Convert.ToInt16(dt.Rows[i]["intUserGender"]) == 1) { user.Gender = GendersEnum.Male; }
                        else if (Convert.ToInt16(dt.Rows[i]["intUserGender"]) == 2) { user.Gender = GendersEnum.Female; }
                    }

                    Contact contact = new Contact();
                    // With LoadDefaultValues on, every user gets the same configured email and
                    // number in all three phone fields. Otherwise MobilePhone stays unset, and
                    // only non-empty source fields are copied.
                    if (Convert.ToBoolean(ConfigurationManager.AppSettings["LoadDefaultValues"]))
                    {
                        contact.EmailAddress = ConfigurationManager.AppSettings["DefaultEmail"];
                        contact.MobilePhone = ConfigurationManager.AppSettings["DefaultContactNumber"];
                        contact.PhoneNumber = ConfigurationManager.AppSettings["DefaultContactNumber"];
                        contact.FaxNumber = ConfigurationManager.AppSettings["DefaultContactNumber"];
                    }
                    else
                    {
                        if (Convert.ToString(dt.Rows[i]["strUserPhone"]).Length > 0) { contact.PhoneNumber = Convert.ToString(dt.Rows[i]["strUserPhone"]); }
                        if (Convert.ToString(dt.Rows[i]["strUserEmail"]).Length > 0) { contact.EmailAddress = Convert.ToString(dt.Rows[i]["strUserEmail"]); }
                        if (Convert.ToString(dt.Rows[i]["strUserFax"]).Length > 0) { contact.FaxNumber = Convert.ToString(dt.Rows[i]["strUserFax"]); }
                    }
                    
                    // address
                    if (Convert.ToString(dt.Rows[i]["strUserAddress"]).Length > 0)
                    {
                        contact.StreetAddress = Convert.ToString(dt.Rows[i]["strUserAddress"]);
                    }
                    if (Convert.ToString(dt.Rows[i]["strUserPostalCode"]).Length > 0)
                    {
                        contact.ZipCode = Convert.ToString(dt.Rows[i]["strUserPostalCode"]);
                    }
                    if (Convert.ToString(dt.Rows[i]["strUserPostalLocal"]).Length > 0)
                    {
                        // The postal locality fills both State and Province.
                        contact.State = contact.Province = Convert.ToString(dt.Rows[i]["strUserPostalLocal"]);
                    }

                    user.Contact = contact;

                    // Security fields are set to empty strings rather than left unset.
                    user.Contact.SecuritySMSNumber = "";
                    user.SecurityAnswer = "";
                    user.SecurityQuestion = "";


                    // The loop ends after this row, so the user must be added here; no later GUID
                    // change will add it.
                    if (i + 1 == dt.Rows.Count)
                    {
                        allUsers.UserList.Add(user);
                    }


                }
                else
                {
                    // Reached only when i > 0 and the GUID matches the previous row, so user was
                    // created on an earlier row.
                    if (user.UsersAccess == null)
                    {
                        user.UsersAccess = new EntityList<UserAccess>();
                    }


                    if (!dt.Rows[i].IsNull("vbiDigitalCertificateObject"))
                    {
                        userAccess = new UserAccess();
                        userAccess.IsConfirmed = true;
                        userAccess.ActivationState = BaseStateEnum.Active;
                        userAccess.AccessType = AccessTypesEnum.DigitalCertificate;

                        byte[] certificateData = (byte[])dt.Rows[i]["vbiDigitalCertificateObject"];
                        if (certificateData.Length > 0)
                        {
                            userAccess.Certificate = new BusinessCertificate { Id = i, BinaryData = certificateData };
                            listCert.Add(userAccess.Certificate);
                        }

                        user.UsersAccess.Add(userAccess);
                    }

                    // Same closing step as the first-row branch: the last user is added when its
                    // final row is a continuation row.
                    if (i + 1 == dt.Rows.Count)
                    {
                        allUsers.UserList.Add(user);
                    }
                }



                    c++;
            }

            // Certificates are serialized as one EntityList with XmlSerializer, in a file separate
            // from the users.
            using (Stream xmlCertificatesStream = System.IO.File.Create(String.Format(@"{0}//{1}", ConfigurationManager.AppSettings["UsersCertificatesDirectory"], "UsersCertificates")))
            {
                XmlSerializer serializerCertificates = new XmlSerializer(typeof(EntityList<BusinessCertificate>));
                    serializerCertificates.Serialize(xmlCertificatesStream, listCert);
            }
            logOutput.Write(string.Format("({0} Users Extracted) ", c));
            return allUsers;
		}

		/// <summary>
		/// Groups rows by gidUserGUID into Users whose ListToMigration holds one entry per company
		/// (gidEntRegGUID with its mainUser flag). reccount counts users plus memberships: a user
		/// with two companies adds 3.
		/// </summary>
		private static UsersToMigration GetUsersMembership(TextWriter logOutput)
		{
			qualConnection.Open();
            
            SqlCommand query = qualConnection.CreateCommand();
            query.CommandText = ReadQuery("queryGetMemberships.txt");
            
            DataTable dt = new DataTable();
            
            SqlDataAdapter adapter = new SqlDataAdapter(query);
            adapter.Fill(dt);
            qualConnection.Close();

            UsersToMigration allUsers = new UsersToMigration()
            {
                UserList = new EntityList<User>()
            };

            // The starting User has an empty OldId, so the first row always creates a new user. A
            // row whose GUID is empty also creates a new user each time.
            User user = new User();
			int reccount = 0;

			for (int i = 0; i < dt.Rows.Count; i++)
			{
                if (string.IsNullOrEmpty(user.OldId) || !user.OldId.Equals(Convert.ToString(dt.Rows[i]["gidUserGUID"])))
                {
                    user = new User();
                    user.OldId = Convert.ToString(dt.Rows[i]["gidUserGUID"]);
                    user.ListToMigration = new EntityList<ListToMigration>();
                    allUsers.UserList.Add(user);
                    reccount++;
                }

				// A row without a company GUID only contributes the user, which then has an empty
				// ListToMigration. mainUser is read only when a company is present.
				if (!string.IsNullOrEmpty(Convert.ToString(dt.Rows[i]["gidEntRegGUID"])))
				{
					ListToMigration list = new ListToMigration()
					{
						CompanyId = Convert.ToString(dt.Rows[i]["gidEntRegGUID"]),
						MainUser = Convert.ToBoolean(dt.Rows[i]["mainUser"])
                        
					};

                    // The last element in the list is the user created or matched for this row.
                    allUsers.UserList[allUsers.UserList.Count - 1].ListToMigration.Add(list);
					reccount++;
				}
            }

            logOutput.Write(string.Format("({0} Memberships Extracted) ", reccount));

			return allUsers;
		}

		/// <summary>
		/// Builds the same kind of user grouping with entries of company, role and product, but
		/// streams the result. The root elements are written by hand, and each User is serialized
		/// as a fragment inside UserList. The buffered users are written out whenever reccount
		/// reaches a multiple of 100000.
		/// </summary>
		private static UsersToMigration GetUsersRoles(TextWriter logOutput, Stream xmlStream)
		{
			qualConnection.Open();
            
            SqlCommand query = qualConnection.CreateCommand();
            query.CommandText = ReadQuery("queryGetRoles.txt");
            
            DataTable dt = new DataTable();
            
            SqlDataAdapter adapter = new SqlDataAdapter(query);
            adapter.Fill(dt);
            qualConnection.Close();

            UsersToMigration allUsers = new UsersToMigration()
            {
                UserList = new EntityList<User>()
            };

            User user = new User();
            int reccount = 0;

            XmlWriter xmlWriter = XmlWriter.Create(xmlStream, new XmlWriterSettings() { Indent = true });
            XmlSerializer userSerializer = new XmlSerializer(typeof(User));
            xmlWriter.WriteStartElement("UsersToMigration");
            xmlWriter.WriteStartElement("UserList");

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                if (string.IsNullOrEmpty(user.OldId) || !user.OldId.Equals(Convert.ToString(dt.Rows[i]["gidUserGUID"])))
                {
                    user = new User();
                    user.OldId = Convert.ToString(dt.Rows[i]["gidUserGUID"]);
                    user.ListToMigration = new EntityList<ListToMigration>();
                    allUsers.UserList.Add(user);
                    reccount++;
                }

                // A role entry needs all three columns to be non-empty. If any one is missing, the
                // row still creates or matches the user but adds no entry.
                if (!string.IsNullOrEmpty(Convert.ToString(dt.Rows[i]["gidEntRegGUID"])) && !string.IsNullOrEmpty(Convert.ToString(dt.Rows[i]["lngRoleId"])) && !string.IsNullOrEmpty(Convert.ToString(dt.Rows[i]["lngProductId"])))
                {
                    ListToMigration list = new ListToMigration()
                    {
                        EntRegGUID = Convert.ToString(dt.Rows[i]["gidEntRegGUID"]),
                        RoleId = Convert.ToInt32(dt.Rows[i]["lngRoleId"]),
                        ProductId = Convert.ToInt32(dt.Rows[i]["lngProductId"]),

                    };

                    allUsers.UserList[allUsers.UserList.Count - 1].ListToMigration.Add(list);
                    reccount++;
                }

                // The check runs on every row. After a chunk is written, user is reset, so further
                // rows with the same GUID start a second User element in the output. If a row adds
                // nothing, reccount is unchanged, and an already-empty list is written again with
                // no effect.
                if (reccount % 100000 == 0)
                {
                    allUsers.UserList.ForEach(chunkUser => userSerializer.Serialize(xmlWriter, chunkUser));
                    allUsers = new UsersToMigration()
                    {
                        UserList = new EntityList<User>()
                    };
                    user = new User();
                    xmlStream.Flush();
                }
            }
            // Writes the users buffered since the last 100000 boundary.
            allUsers.UserList.ForEach(chunkUser => userSerializer.Serialize(xmlWriter, chunkUser));
            // WriteEndDocument closes the still-open UserList and UsersToMigration elements.
            // Without it the file would not be well-formed XML.
            xmlWriter.WriteEndDocument();
            xmlWriter.Flush();

			logOutput.Write(String.Format("({0} Roles Extracted) ", reccount));
		

			// Holds only the users since the last chunk, not the full set.
			return allUsers;
		}

        /// <summary>
        /// The path is relative, so it resolves against the process working directory. Lines are
        /// joined with single spaces, so a "--" comment in the query file would swallow every line
        /// after it.
        /// </summary>
        private static string ReadQuery(string fileName)
        {
            string path = "Resources/" + fileName;
            string query = "";
            using (StreamReader sr = File.OpenText(path))
            {
                string s = String.Empty;
                while ((s = sr.ReadLine()) != null)
                {
                    query += String.Format("{0} ", s);
                }
            }

            return query;
        }

        /// <summary>
        /// The match is case-sensitive: "es" or "GB" fall through to "pt-PT", as do blank input and
        /// "PT".
        /// </summary>
        private static string ParseCountryToCulture(string countryStr)
        {
            if (string.IsNullOrWhiteSpace(countryStr))
            {
                return "pt-PT";
            }

            switch (countryStr)
            {
                case "US":
                case "EN":
                    return "en-US";

                case "ES":
                case "AD":
                    return "es-ES";

                case "PT":
                    return "pt-PT";

                default:
                    return "pt-PT";
            }
        }

        /// <summary>
        /// Returns the first direct child whose local name ends with nodeEndName, compared
        /// case-insensitively with ToLower. It returns null for a null node, a node without
        /// children or no match, and does not search grandchildren.
        /// </summary>
        private static XmlNode GetChildNodeByEndName(XmlNode curNode, string nodeEndName)
        {


            if (curNode != null && curNode.HasChildNodes)
            {
                foreach (XmlNode child in curNode.ChildNodes)
                {
                    if (child.LocalName != null && child.LocalName.ToLower().EndsWith(nodeEndName.ToLower()))
                    {
                        return child;
                    }
                }
            }
            return null;
        }


	}
}
