/*
 * Starts the SqlServerStandIn program once for the Database collection, passing the migration
 * schema and the sample script. It waits until the program's port accepts connections and kills
 * the process on dispose. Open and Rows give tests fresh connections through the configured
 * connection string, which points at that port.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using PlmDbLayer;
using Xunit;

namespace PlmWorkflow.Tests
{
    /// <summary>Starts the SQL Server stand-in with the migration schema and the sample database on the tests' own port.</summary>
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// Must equal the port in the connection string that DataAccess returns.
        /// </summary>
        private const int Port = 14331;
        private readonly Process process;

        public StandInFixture()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // The parent folder of the output directory names the build configuration; for
            // example, bin/Debug/net48 gives Debug. That way the matching build of the server
            // program is used.
            string configuration = new DirectoryInfo(dir).Parent.Name;
            // Walks up from the output directory until it reaches the folder that holds the
            // solution file.
            while (!File.Exists(Path.Combine(dir, "PlmWorkflow_Migration.sln")))
                dir = Path.GetDirectoryName(dir);
            string standIn = Path.Combine(dir, "stubs", "SqlServerStandIn", "bin", configuration, "net10.0", "SqlServerStandIn.dll");
            // Each argument is put in quotes so that paths with spaces stay whole.
            string args = string.Join(" ", new[] { standIn, Port.ToString(), Path.Combine(dir, "src", "PlmWorkflow_Migration_LN", "MigrationSchema.sql"), Path.Combine(dir, "stubs", "plm_sample.sql") }.Select(a => "\"" + a + "\""));
            process = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false });
            // Polls the port every 200 ms. After 100 failed tries the exception filter no longer
            // matches, so the SocketException escapes and the fixture fails.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public static SqlConnection Open()
        {
            var connection = new SqlConnection(new DataAccess().PLMConnString());
            // The caller owns the opened connection and must dispose of it.
            connection.Open();
            return connection;
        }

        /// <summary>Each row of the query as its values joined by '|'.</summary>
        public static List<string> Rows(string sql)
        {
            using (var connection = Open())
            using (var reader = new SqlCommand(sql, connection).ExecuteReader())
            {
                var rows = new List<string>();
                while (reader.Read())
                    rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
                return rows;
            }
        }

        public void Dispose()
        {
            // Kills the process only if it is still running, for example after it has crashed on
            // its own.
            if (!process.HasExited)
                process.Kill();
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<StandInFixture> { }
}
