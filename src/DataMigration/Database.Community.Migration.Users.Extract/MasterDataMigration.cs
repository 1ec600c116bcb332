/*
 * Runs the users extract as a console program. It opens a writer that copies output to the console
 * and to a log file, checks that three query files exist, and resets the output directories. It
 * then passes the writer to UsersExtractor.Process and reports the elapsed time. An exception
 * thrown inside the try block is logged as an abort instead of propagating, and the writer is
 * closed before the program waits for console input.
 */
using System.Configuration;
using System;
using System.IO;
using AlneDex.Database.Community.Migration.Companies.Loading;

namespace AlneDex.Database.Community.Migration.Users.Extract
{
    class MasterDataMigration
    {
        static void Main(string[] args)
        {

            TextWriter writer = null;
            // Created before the try block, so a failure while opening the log file ends the
            // program with an unhandled exception, not the abort message. An unset LogsDirectory
            // setting is one such failure, because CreateDirectory(null) throws.
            writer = new CustomTextWriter(new TextWriter[] { Console.Out, CreateWriterInWorkingDirectory("Users Extract Log") });
            try
            {
                DateTime start = DateTime.Now;
                // The trailing \n plus WriteLine's own terminator leaves one blank line after the
                // start message.
                writer.WriteLine(string.Format("Started Users Extract - {0}\n", Convert.ToString(DateTime.Now)));
                // check if the files exist
                CheckFiles();

                // check if the needed directories exist
                CreateDirectories();

                // Start the users fetch
             
                var extractor = new UsersExtractor();
                // Reached only if the file check and the directory reset both finish. If either
                // throws, control goes straight to the catch.
                extractor.Process(writer);

                // Subtracting start gives a TimeSpan, so this prints elapsed time such as
                // 00:01:23.4567890, not a clock time.
                writer.WriteLine(string.Format("\nFinished Users Extract - {0}", DateTime.Now.Subtract(start)));
            }
            catch (Exception e)
            {
                writer.WriteLine("Users Extract Aborted!");
                // e.ToString() includes the exception type, message and stack trace.
                writer.WriteLine(e.ToString());
            }
            finally
            {
                if (writer != null)
                {
                    // Closes Console.Out as well as the log file, and writes out any log text
                    // still buffered.
                    writer.Close();
                }
            }

            // Blocks until a character is read from console input, then the process exits.
            Console.Read();
        }

        /// <summary>
        /// These relative paths resolve against the current working directory. This check runs
        /// before CreateDirectories, so a missing query file aborts the run before any output
        /// directory is deleted.
        /// </summary>
        private static void CheckFiles()
        {
            if (!File.Exists(@"Resources/queryGetUsers.txt"))
            {
                throw new Exception(string.Format("File 'queryGetUsers.txt' does not exist in the Resources folder"));
            }
            if (!File.Exists(@"Resources/queryGetMemberships.txt"))
            {
                throw new Exception(string.Format("File 'queryGetMemberships.txt' does not exist in the Resources folder"));
            }
            if (!File.Exists(@"Resources/queryGetRoles.txt"))
            {
                throw new Exception(string.Format("File 'queryGetRoles.txt' does not exist in the Resources folder"));
            }
        }

        private static void CreateDirectories()
        {
            // BaseDirectory and LogsDirectory are created only when missing, so their contents
            // survive between runs.
            if (!Directory.Exists(ConfigurationManager.AppSettings["BaseDirectory"]))
            {
                Directory.CreateDirectory(ConfigurationManager.AppSettings["BaseDirectory"]);
            }

            if (!Directory.Exists(ConfigurationManager.AppSettings["LogsDirectory"]))
            {
                Directory.CreateDirectory(ConfigurationManager.AppSettings["LogsDirectory"]);
            }

            // Each of the four output directories is deleted recursively with everything in it and
            // then recreated empty, so every run starts with no previous extract output.
            if (Directory.Exists(ConfigurationManager.AppSettings["UsersDirectory"]))
            {
                Directory.Delete(ConfigurationManager.AppSettings["UsersDirectory"], true);
            }
            Directory.CreateDirectory(ConfigurationManager.AppSettings["UsersDirectory"]);

            if (Directory.Exists(ConfigurationManager.AppSettings["UsersCertificatesDirectory"]))
            {
                Directory.Delete(ConfigurationManager.AppSettings["UsersCertificatesDirectory"], true);
            }
            Directory.CreateDirectory(ConfigurationManager.AppSettings["UsersCertificatesDirectory"]);

            if (Directory.Exists(ConfigurationManager.AppSettings["UsersRolesDirectory"]))
            {
                Directory.Delete(ConfigurationManager.AppSettings["UsersRolesDirectory"], true);
            }
            Directory.CreateDirectory(ConfigurationManager.AppSettings["UsersRolesDirectory"]);

            if (Directory.Exists(ConfigurationManager.AppSettings["UsersMembershipsDirectory"]))
            {
                Directory.Delete(ConfigurationManager.AppSettings["UsersMembershipsDirectory"], true);
            }
            Directory.CreateDirectory(ConfigurationManager.AppSettings["UsersMembershipsDirectory"]);
        }

        private static TextWriter CreateWriterInWorkingDirectory(string fileName)
        {
            string path = ConfigurationManager.AppSettings["LogsDirectory"];
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Example: LogsDirectory "Logs" and fileName "Users Extract Log" give "Logs/Users
            // Extract Log.txt".
            string filePath = string.Format("{0}/{1}.txt", path, fileName);

            // Both branches start the file empty. CreateText makes a new file, and a StreamWriter
            // with append false overwrites an existing one, so each run replaces the previous log.
            if (!File.Exists(filePath))
            {
                return File.CreateText(filePath);
            }

            return new StreamWriter(filePath, false);
        }

    }
}
