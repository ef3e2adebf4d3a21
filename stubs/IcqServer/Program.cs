// Stand-in for an ICQ/OSCAR login and session server, for running and testing callaNix here:
// the console program. Usage: IcqServer.exe [port] [accountsfile] (5190, accounts.txt beside it).
using System;
using System.IO;
using System.Threading;

namespace IcqServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5190;
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.txt");
            port = new OscarServer(file).Start(port);
            Console.WriteLine("ICQ server stand-in on 127.0.0.1:{0}, accounts from {1}", port, file);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
