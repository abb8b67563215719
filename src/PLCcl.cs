/*
 * Keeps one Ethernet channel and PLC handle behind a single lock, and turns typed reads and writes
 * into one-operand driver requests. Connect closes any old link before opening a new one, and Send
 * runs each request under the same lock, so calls from different pages never overlap on the
 * channel. DriverType maps the extra operand kinds onto real driver types, while PerformRead and
 * OperandValue convert values in each direction.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Unitronics.ComDriver;
using Unitronics.ComDriver.Messages.DataRequest;

namespace ZalneTor
{
    /// <summary>
    /// The one connection to the system's PLC, shared by all pages
    /// </summary>
    public static class PLCcl
    {
        private const int Port = 20256;
        private static readonly object locker = new object();
        private static Ethernet channel;
        private static PLC plc;

        /// <summary>
        /// Connects to the PLC, replacing any connection before; 1 when it fails, 0 on success
        /// </summary>
        public static int Connect(string ip)
        {
            lock (locker)
            {
                // Disconnect takes the same lock again; Monitor locks are reentrant, so this does
                // not block, and the old channel is closed before a new one is built.
                Disconnect();
                try
                {
                    channel = new Ethernet(ip, Port, EthProtocol.TCP);
                    plc = PLCFactory.GetPLC(channel, 0);
                    return 0;
                }
                catch
                {
                    // Clears any half-built channel so a failed connect leaves both fields null.
                    Disconnect();
                    return 1;
                }
            }
        }

        public static void Disconnect()
        {
            lock (locker)
            {
                channel?.Disconnect();
                channel = null;
                plc = null;
            }
        }

        /// <summary>
        /// 1 when the address answers no ping, else 0
        /// </summary>
        public static int Ping(string ip)
        {
            try
            {
                // The one-second timeout bounds the wait, and a bad address makes Send throw,
                // which the catch turns into 1.
                using (var ping = new Ping())
                    return ping.Send(ip, 1000).Status == IPStatus.Success ? 0 : 1;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Reads one operand as text: MI divided by 10, SixteenBitUnsigned the same MI raw and unsigned, bits 0 or 1, MF the float
        /// </summary>
        public static string PerformRead(ushort address, OperandTypes type)
        {
            var request = new ReadOperands { NumberOfOperands = 1, OperandType = DriverType(type), StartAddress = address };
            object value = ((object[])Send(request).ResponseValues)[0];
            switch (type)
            {
                case OperandTypes.MI:
                    // The register holds tenths, so raw 235 gives 23.5 and raw -5 gives -0.5,
                    // formatted in the current culture.
                    return (Convert.ToInt16(value) / 10.0).ToString();
                case OperandTypes.SixteenBitUnsigned:
                    // Reinterprets the signed word's bits, so raw -1 reads as 65535.
                    return unchecked((ushort)Convert.ToInt16(value)).ToString();
                case OperandTypes.MF:
                case OperandTypes.ThirtyTwoBitFloatSwap:
                    return Convert.ToSingle(value).ToString();
                default:
                    return Convert.ToInt32(value).ToString();
            }
        }

        /// <summary>
        /// Writes the values raw at consecutive addresses from the one given
        /// </summary>
        public static void PerformWrite(ushort address, OperandTypes type, params object[] values)
        {
            Send(new WriteOperands
            {
                NumberOfOperands = (ushort)values.Length,
                OperandType = DriverType(type),
                StartAddress = address,
                Values = values.Select(v => OperandValue(type, v)).ToArray()
            });
        }

        private static ReadWriteRequest Send(ReadWriteRequest request)
        {
            var requests = new ReadWriteRequest[] { request };
            // Connect must have succeeded first, since plc is null otherwise; the driver writes
            // its response into the array element returned below.
            lock (locker)
                plc.ReadWrite(ref requests);
            return requests[0];
        }

        private static OperandTypes DriverType(OperandTypes type)
        {
            switch (type)
            {
                // Unsigned words are stored in MI registers and float-swap values in MF, so only
                // the conversion differs.
                case OperandTypes.SixteenBitUnsigned: return OperandTypes.MI;
                case OperandTypes.Bit: return OperandTypes.MB;
                case OperandTypes.ThirtyTwoBitFloatSwap: return OperandTypes.MF;
                default: return type;
            }
        }

        private static object OperandValue(OperandTypes type, object value)
        {
            switch (DriverType(type))
            {
                case OperandTypes.MI:
                    // For unsigned writes, 65535 is stored as the bit pattern -1, mirroring
                    // PerformRead; values beyond 65535 make Convert throw OverflowException.
                    return type == OperandTypes.SixteenBitUnsigned ? unchecked((short)Convert.ToUInt16(value)) : Convert.ToInt16(value);
                case OperandTypes.MF:
                    return Convert.ToSingle(value);
                default:
                    // Any non-zero value writes 1, so a bit only ever receives 0 or 1.
                    return Convert.ToInt32(value) == 0 ? 0 : 1;
            }
        }
    }
}
