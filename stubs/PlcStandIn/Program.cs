// Starts the PLC stand-in: dotnet run --project stubs/PlcStandIn [port]
using System;
using System.Threading;

namespace PlcStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 20256;
            new StandIn(port).Start();
            Console.WriteLine($"PLC stand-in listening on 127.0.0.1:{port}. Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
