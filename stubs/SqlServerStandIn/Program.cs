// The SQL Server stand-in (not SQL Server): serves an in-memory SQLite database over TDS on
// 127.0.0.1. Usage: dotnet run --project stubs/SqlServerStandIn -- PORT FILE.sql...
using System;
using System.Threading;
using SqlServerStandIn;

using (Server server = new Server(int.Parse(args[0]), args[1..]))
{
    Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
    Thread.Sleep(Timeout.Infinite);
}
