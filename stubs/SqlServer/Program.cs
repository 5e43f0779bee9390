// Part of the SQL Server stand-in (see SqlServer.cs): runs it as a program for a manual try.
using System;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (var server = new SqlServer(args.Length > 0 ? int.Parse(args[0]) : 0))
            {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + " (Encrypt=false). Enter stops it.");
                Console.ReadLine();
            }
        }
    }
}
