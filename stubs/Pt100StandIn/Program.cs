// Stand-in for the PT100 thermometer that HeadCalibration reads on a COM port: no sensor, only its
// answer. It opens PORT (9600 baud, 8 data bits, no parity, one stop bit), the other end of a
// null-modem pair of virtual serial ports, and answers each 8-byte request with 16 bytes: 02, then
// byte 3 = 0x00 for a reading at or above 0 and 0x01 below it, bytes 4 and 5 the reading's absolute
// value in hundredths of a degree, high byte first, then 03. Each number typed on its console
// becomes the new reading.
// Starts with: dotnet run --project stubs/Pt100StandIn -- PORT [TEMPERATURE]
using System;
using System.Globalization;
using System.IO.Ports;
using System.Threading;

namespace Pt100StandIn
{
    public static class Program
    {
        private static double reading;

        public static void Main(string[] args)
        {
            reading = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 25;
            var port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
            port.Open();
            new Thread(() => Answer(port)) { IsBackground = true }.Start();
            Console.WriteLine($"PT100 stand-in on {args[0]} reads {reading}. Type a number for a new reading; Ctrl+C stops it.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    Volatile.Write(ref reading, value);
                Console.WriteLine($"Reading: {Volatile.Read(ref reading)}");
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Answer(SerialPort port)
        {
            var request = new byte[8];
            while (true)
            {
                for (int read = 0; read < request.Length; )
                    read += port.Read(request, read, request.Length - read);
                double value = Volatile.Read(ref reading);
                int hundredths = (int)Math.Round(Math.Abs(value) * 100);
                var answer = new byte[16];
                answer[0] = 0x02;
                answer[3] = (byte)(value < 0 ? 0x01 : 0x00);
                answer[4] = (byte)(hundredths >> 8);
                answer[5] = (byte)hundredths;
                answer[15] = 0x03;
                port.Write(answer, 0, answer.Length);
            }
        }
    }
}
