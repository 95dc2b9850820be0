// A stand-in for SQL Server, not SQL Server. It listens on 127.0.0.1 at the port given as its first
// argument, speaks as much of TDS 7.4 as System.Data.SqlClient needs with Encrypt=False, and runs
// the SQL it is sent on one SQLite database shared by all its connections (see TdsServer.cs).
using System;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
