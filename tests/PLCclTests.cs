using System;
using System.Linq;
using PlcStandIn;
using Unitronics.ComDriver;
using Xunit;

namespace ZalneTor.Tests
{
    public sealed class StandInFixture : IDisposable
    {
        private readonly StandIn standIn = new StandIn(20256);

        public StandInFixture() { standIn.Start(); }

        public void Dispose() { PLCcl.Disconnect(); standIn.Stop(); }
    }

    public class PLCclTests : IClassFixture<StandInFixture>
    {
        public PLCclTests()
        {
            Assert.NotEqual(1, PLCcl.Connect("127.0.0.1"));
        }

        [Fact]
        public void ConnectFailsWhereNothingListensAndReplacesTheConnection()
        {
            Assert.Equal(1, PLCcl.Connect("127.0.0.2"));
            // The failed Connect replaced the working connection, so reads now throw.
            Assert.ThrowsAny<Exception>(() => PLCcl.PerformRead(1, OperandTypes.MI));

            PLCcl.Connect("127.0.0.1");
            PLCcl.PerformWrite(600, OperandTypes.MI, 10);
            Assert.NotEqual(1, PLCcl.Connect("127.0.0.1"));
            Assert.Equal("1", PLCcl.PerformRead(600, OperandTypes.MI));
        }

        [Fact]
        public void MiReadsTheValueDividedByTen()
        {
            PLCcl.PerformWrite(699, OperandTypes.MI, 250);
            Assert.Equal("25", PLCcl.PerformRead(699, OperandTypes.MI));
            PLCcl.PerformWrite(699, OperandTypes.MI, -400);
            Assert.Equal("-40", PLCcl.PerformRead(699, OperandTypes.MI));
            PLCcl.PerformWrite(699, OperandTypes.MI, 255);
            Assert.Equal("25.5", PLCcl.PerformRead(699, OperandTypes.MI));
        }

        [Fact]
        public void SixteenBitUnsignedIsTheRawMi()
        {
            PLCcl.PerformWrite(70, OperandTypes.MI, -1);
            // Raw -1 as unsigned 16-bit is 65535.
            Assert.Equal("65535", PLCcl.PerformRead(70, OperandTypes.SixteenBitUnsigned));
            PLCcl.PerformWrite(70, OperandTypes.SixteenBitUnsigned, "40000");
            Assert.Equal("40000", PLCcl.PerformRead(70, OperandTypes.SixteenBitUnsigned));
            // Raw 40000 read as signed 16-bit is 40000 - 65536 = -25536, and -25536 / 10 =
            // -2553.6.
            Assert.Equal("-2553.6", PLCcl.PerformRead(70, OperandTypes.MI));
        }

        [Fact]
        public void BitsAndOutputsReadZeroOrOne()
        {
            PLCcl.PerformWrite(83, OperandTypes.Bit, "1");
            Assert.Equal("1", PLCcl.PerformRead(83, OperandTypes.MB));
            PLCcl.PerformWrite(83, OperandTypes.MB, 0);
            Assert.Equal("0", PLCcl.PerformRead(83, OperandTypes.Bit));
            PLCcl.PerformWrite(1, OperandTypes.Output, 1);
            Assert.Equal("1", PLCcl.PerformRead(1, OperandTypes.Output));
            // Outputs and MB are separate tables, so Output 1 leaves MB 1 at 0.
            Assert.Equal("0", PLCcl.PerformRead(1, OperandTypes.MB));
        }

        [Fact]
        public void MfReadsTheFloat()
        {
            PLCcl.PerformWrite(12, OperandTypes.ThirtyTwoBitFloatSwap, 12.5);
            Assert.Equal("12.5", PLCcl.PerformRead(12, OperandTypes.MF));
            Assert.Equal("12.5", PLCcl.PerformRead(12, OperandTypes.ThirtyTwoBitFloatSwap));
        }

        [Fact]
        public void WritesTakeEachFormAtConsecutiveAddresses()
        {
            PLCcl.PerformWrite(162, OperandTypes.MI, 25.35 * 10);
            // 25.35 * 10 is stored as 254, which reads back as 25.4.
            Assert.Equal("25.4", PLCcl.PerformRead(162, OperandTypes.MI));
            PLCcl.PerformWrite(136, OperandTypes.MI, "1234");
            Assert.Equal("123.4", PLCcl.PerformRead(136, OperandTypes.MI));
            // An array fills consecutive addresses starting at the given one.
            PLCcl.PerformWrite(900, OperandTypes.MI, new object[] { 30, 40, 50 });
            Assert.Equal(new[] { "3", "4", "5" }, new ushort[] { 900, 901, 902 }.Select(a => PLCcl.PerformRead(a, OperandTypes.MI)));
        }

        [Fact]
        public void PingAnswersZeroForAnAddressThatEchoes()
        {
            Assert.Equal(0, PLCcl.Ping("127.0.0.1"));
        }
    }
}
