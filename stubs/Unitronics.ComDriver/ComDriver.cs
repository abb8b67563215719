// Replacement for Unitronics' .NET communication driver (Unitronics.ComDriver.dll), which no
// package registry serves. It holds only the members that ZalneTor's PLCcl calls, with the same
// names, so that the real driver can take its place on a plant PC. It talks to the PLC stand-in
// (stubs/PlcStandIn) over TCP, one text line a request and one a response:
//   R <operand> <start address> <count>   ->  the values, separated by spaces
//   W <operand> <start address> <values>  ->  OK
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Unitronics.ComDriver.Messages.DataRequest;

namespace Unitronics.ComDriver
{
    public enum OperandTypes
    {
        MI,
        MB,
        MF,
        Output,
        SixteenBitUnsigned,
        Bit,
        ThirtyTwoBitFloatSwap
    }

    public enum EthProtocol
    {
        TCP
    }

    public class Ethernet
    {
        private readonly string ip;
        private readonly int port;
        private TcpClient client;
        internal StreamReader Reader;
        internal StreamWriter Writer;

        public Ethernet(string ip, int port, EthProtocol protocol)
        {
            this.ip = ip;
            this.port = port;
        }

        internal void Connect()
        {
            client = new TcpClient();
            client.Connect(ip, port);
            var stream = client.GetStream();
            Reader = new StreamReader(stream, Encoding.ASCII);
            Writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
        }

        public void Disconnect()
        {
            client?.Close();
            client = null;
        }
    }

    public static class PLCFactory
    {
        public static PLC GetPLC(Ethernet channel, int unitId)
        {
            channel.Connect();
            return new PLC(channel);
        }
    }

    public class PLC
    {
        private readonly Ethernet channel;

        internal PLC(Ethernet channel)
        {
            this.channel = channel;
        }

        public void ReadWrite(ref ReadWriteRequest[] values)
        {
            foreach (var request in values)
            {
                if (request is ReadOperands read)
                {
                    var tokens = Send($"R {read.OperandType} {read.StartAddress} {read.NumberOfOperands}")
                        .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    read.ResponseValues = tokens.Select(t => Parse(read.OperandType, t)).ToArray();
                }
                else if (request is WriteOperands write)
                {
                    var tokens = write.Values.Take(write.NumberOfOperands).Select(v => Format(write.OperandType, v));
                    Send($"W {write.OperandType} {write.StartAddress} {string.Join(" ", tokens)}");
                }
            }
        }

        private string Send(string line)
        {
            channel.Writer.WriteLine(line);
            var answer = channel.Reader.ReadLine();
            if (answer == null)
                throw new IOException("The PLC closed the connection");
            return answer;
        }

        private static object Parse(OperandTypes type, string token)
        {
            switch (type)
            {
                case OperandTypes.MI: return short.Parse(token, CultureInfo.InvariantCulture);
                case OperandTypes.MF: return float.Parse(token, CultureInfo.InvariantCulture);
                default: return token == "1";
            }
        }

        private static string Format(OperandTypes type, object value)
        {
            switch (type)
            {
                case OperandTypes.MI: return Convert.ToInt16(value).ToString(CultureInfo.InvariantCulture);
                case OperandTypes.MF: return Convert.ToSingle(value).ToString("R", CultureInfo.InvariantCulture);
                default: return Convert.ToBoolean(value) ? "1" : "0";
            }
        }
    }
}

namespace Unitronics.ComDriver.Messages.DataRequest
{
    public abstract class ReadWriteRequest
    {
        public object ResponseValues { get; set; }
    }

    public class ReadOperands : ReadWriteRequest
    {
        public ushort NumberOfOperands { get; set; }
        public OperandTypes OperandType { get; set; }
        public ushort StartAddress { get; set; }
    }

    public class WriteOperands : ReadWriteRequest
    {
        public ushort NumberOfOperands { get; set; }
        public OperandTypes OperandType { get; set; }
        public ushort StartAddress { get; set; }
        public object[] Values { get; set; }
    }
}
