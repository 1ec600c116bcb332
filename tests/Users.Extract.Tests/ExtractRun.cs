/*
 * Prepares an isolated run of the Users Extract and executes it. The constructor copies the built
 * program into a new temp folder, reserves a free loopback port and rewrites the copied .config:
 * the ecdbqual connection string gets that port, and each settings pair overwrites the value of
 * the add element with that key. Run starts the StandIn server on the port with the script, then
 * the program, and returns the program's console output. The folder is left in place so tests can
 * read what the program wrote there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace Users.Extract.Tests
{
    // Runs the built Users Extract as a process, in a working folder of its own holding a copy of the program's output,
    // against the SQL Server stand-in (stubs/SqlServer) on a free loopback port, loaded with the test's script.
    class ExtractRun
    {
        private const string ProgramName = "Database.Community.Migration.Users.Extract.dll";
        private static readonly string TestFolder = Path.Combine("tests", "Users.Extract.Tests");
        /// <summary>
        /// Found by replacing tests/Users.Extract.Tests in this test's output path with the
        /// program's project path, e.g. …/tests/Users.Extract.Tests/bin/Debug/ becomes
        /// …/src/DataMigration/Database.Community.Migration.Users.Extract/bin/Debug/; if that
        /// folder does not exist, GetFiles throws.
        /// </summary>
        private static readonly string ProgramFolder = AppContext.BaseDirectory.Replace(TestFolder, Path.Combine("src", "DataMigration", "Database.Community.Migration.Users.Extract"));
        private static readonly string StandIn = Path.Combine(AppContext.BaseDirectory.Replace(TestFolder, Path.Combine("stubs", "SqlServer")), "SqlServer.dll");

        private readonly int port;

        public string Folder { get; } = Directory.CreateTempSubdirectory("users-extract-").FullName;

        public ExtractRun(IDictionary<string, string> settings = null, string connectionString = "Server=localhost,{0};Database=ecdbqual;UID=sa;PWD=test;Connection Timeout=30")
        {
            foreach (string file in Directory.GetFiles(ProgramFolder, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(Folder, Path.GetRelativePath(ProgramFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            // Port 0 makes the OS choose a free port; the listener is stopped straight away so the
            // StandIn server can bind that port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string configPath = Path.Combine(Folder, ProgramName + ".config");
            XDocument config = XDocument.Load(configPath);
            // Single throws unless exactly one add element has that name or key, so an unknown
            // setting key fails the constructor.
            config.Descendants("add").Single(add => (string)add.Attribute("name") == "ecdbqual")
                .SetAttributeValue("connectionString", string.Format(connectionString, port));
            foreach (KeyValuePair<string, string> setting in settings ?? new Dictionary<string, string>())
            {
                config.Descendants("add").Single(add => (string)add.Attribute("key") == setting.Key).SetAttributeValue("value", setting.Value);
            }
            config.Save(configPath);
        }

        // Runs the program with standard input closed, the stand-in serving the script (none when null); returns the console.
        public string Run(string script)
        {
            Process standIn = null;
            if (script != null)
            {
                File.WriteAllText(Path.Combine(Folder, "ecdbqual.sql"), script);
                standIn = Start(StandIn, "ecdbqual.sql", port.ToString());
                // Waiting for the server's listening line keeps the program from connecting before
                // the port is open.
                standIn.StandardOutput.ReadLine();
            }
            try
            {
                Process extract = Start(Path.Combine(Folder, ProgramName));
                extract.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe cannot block the
                // child.
                string console = extract.StandardOutput.ReadToEnd();
                extract.WaitForExit();
                return console;
            }
            finally
            {
                standIn?.Kill();
                standIn?.WaitForExit();
            }
        }

        private Process Start(string dll, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(dll);
            foreach (string argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            return Process.Start(start);
        }
    }
}
