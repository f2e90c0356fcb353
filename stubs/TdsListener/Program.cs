// Stand-in for SQL Server: a small TDS 7.4 listener that System.Data.SqlClient can talk to, handing
// all SQL on to MariaDB through MySqlConnector. A login is accepted as given; every session works
// in the database of the MariaDB connection string.
// Usage: TdsListener [port, 1433] [MariaDB connection string]
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MySqlConnector;

namespace TdsListener
{
    public static class Program
    {
        // The objects that SQL Server keeps in every database and that the callers' own SQL reads:
        // sysobjects lists procedures as 'P' and tables as 'U', and permissions(id) is non-zero for
        // an object the current login can see.
        private const string SystemObjectsCommandText =
            "CREATE OR REPLACE VIEW sysobjects AS " +
            "SELECT ROUTINE_NAME AS name, 'P' AS xtype, CONCAT('P.', ROUTINE_NAME) AS id FROM information_schema.ROUTINES " +
            "WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_TYPE = 'PROCEDURE' " +
            "UNION ALL SELECT TABLE_NAME, 'U', CONCAT('U.', TABLE_NAME) FROM information_schema.TABLES " +
            "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_TYPE = 'BASE TABLE';" +
            "CREATE OR REPLACE FUNCTION permissions(objectId VARCHAR(200)) RETURNS INT SQL SECURITY INVOKER READS SQL DATA " +
            "RETURN (SELECT COUNT(*) FROM sysobjects WHERE id = objectId);";

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
            MySqlConnectionStringBuilder backend = new MySqlConnectionStringBuilder(args.Length > 1 ? args[1] :
                "Server=localhost;Port=3306;User ID=workflows;Password=workflows;Database=workflows");
            backend.AllowUserVariables = true;

            using (MySqlConnection connection = new MySqlConnection(backend.ConnectionString))
            {
                connection.Open();
                new MySqlCommand(SystemObjectsCommandText, connection).ExecuteNonQuery();
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("TDS listener on port {0}, database {1}", port, backend.Database);
            while (true)
            {
                TdsSession session = new TdsSession(listener.AcceptTcpClient(), backend.ConnectionString);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
