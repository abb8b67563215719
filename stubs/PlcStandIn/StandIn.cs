// Stand-in for the Unitronics PLC that runs a temperature-control system: no control logic, only
// its operands. It listens on loopback, keeps each operand's value by type and address in memory
// (all 0 at start), answers reads with what is stored and stores writes. The line format is the
// one of the replacement driver in stubs/Unitronics.ComDriver.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PlcStandIn
{
    public class StandIn
    {
        private readonly Dictionary<(string, int), string> operands = new Dictionary<(string, int), string>();
        private readonly TcpListener listener;

        public StandIn(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var reader = new StreamReader(client.GetStream()))
                using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" })
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        writer.WriteLine(Answer(line));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Connection closed: " + ex.Message);
            }
        }

        private string Answer(string line)
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var type = parts[1];
            var address = int.Parse(parts[2]);
            lock (operands)
            {
                if (parts[0] == "R")
                    return string.Join(" ", Enumerable.Range(address, int.Parse(parts[3]))
                        .Select(a => operands.TryGetValue((type, a), out var value) ? value : "0"));
                for (int i = 3; i < parts.Length; i++)
                    operands[(type, address + i - 3)] = parts[i];
                return "OK";
            }
        }
    }
}
