// Stand-in for SQL Server, which cannot be had here. It runs the SQL scripts named on its command
// line on an in-memory SQLite database, then serves that database over TDS 7.4 (TdsSession.cs) to
// System.Data.SqlClient on 127.0.0.1 at the given port, for the given user and password.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    internal static class Program
    {
        /// <summary>
        /// Usage: SqlServer.exe PORT USER PASSWORD [SCRIPT.sql ...]
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT USER PASSWORD [SCRIPT.sql ...]");
                return 2;
            }
            var server = new TdsServer(args[1], args[2]);
            for (int i = 3; i < args.Length; i++)
            {
                server.RunScript(File.ReadAllText(args[i]));
                Console.WriteLine("SQL: ran " + args[i]);
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL: listening on " + listener.LocalEndpoint);
            server.Serve(listener);
            return 0;
        }
    }

    /// <summary>
    /// The database and the logins that may use it; each client is served on a thread of its own.
    /// </summary>
    public class TdsServer
    {
        private readonly SqliteConnection _db;
        private readonly string _user;
        private readonly string _password;

        public TdsServer(string user, string password)
        {
            SQLitePCL.Batteries_V2.Init();
            _db = new SqliteConnection("Data Source=:memory:");
            _db.Open();
            _user = user;
            _password = password;
        }

        /// <summary>
        /// Runs a script of statements on the database.
        /// </summary>
        public void RunScript(string sql)
        {
            lock (_db)
            {
                using (SqliteCommand command = _db.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Accepts clients until the listener is stopped.
        /// </summary>
        public void Serve(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => new TdsSession(client, _db, _user, _password).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
