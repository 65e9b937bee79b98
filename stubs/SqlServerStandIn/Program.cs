// Stand-in for SQL Server: listens on 127.0.0.1 and speaks enough of the TDS protocol for the
// migration tool's SqlClient, running every statement on one shared SQLite database.
// Usage: SqlServerStandIn <port> <file.sql> [<file.sql> ...]
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServerStandIn <port> <file.sql> [<file.sql> ...]");
                return 2;
            }
            var database = new Database();
            foreach (string file in args.Skip(1))
                database.LoadFile(file);
            database.FillCatalog();

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var thread = new Thread(() => new TdsSession(client, database).Run()) { IsBackground = true };
                thread.Start();
            }
        }
    }
}
