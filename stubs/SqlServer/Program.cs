// Stand-in for SQL Server, not Microsoft's server: it loads a SQLite database from a script and serves it on loopback
// through TdsConnection, for System.Data.SqlClient. Start: dotnet run --project stubs/SqlServer -- <script.sql> [port]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    class Program
    {
        static void Main(string[] args)
        {
            // Data lives only in memory and is lost on exit, unlike SQL Server.
            var database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            using (SqliteCommand load = database.CreateCommand())
            {
                load.CommandText = File.ReadAllText(args[0]);
                load.ExecuteNonQuery();
            }

            int port = args.Length > 1 ? int.Parse(args[1]) : 1433;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", port);

            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => new TdsConnection(client, database).Serve());
            }
        }
    }
}
