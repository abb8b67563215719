using System.ComponentModel;
using Unitronics.ComDriver;

namespace ZalneTor
{
    /// <summary>
    /// A register that the logger reads each second
    /// </summary>
    public class Register : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing field for ReadOut. Set it only through the property, or no change notice is
        /// raised.
        /// </summary>
        private string readOut;

        public bool IsCheck { get; set; }
        public string Name { get; set; }
        public ushort Number { get; set; }
        public OperandTypes Type { get; set; }

        public string ReadOut
        {
            get { return readOut; }
            set
            {
                readOut = value;
                // Raised on every assignment, even of an equal value, so anything bound to ReadOut
                // refreshes each time it is set.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ReadOut)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One line of a log: the date, the time and the registers' values
    /// </summary>
    public class Protocol
    {
        public string DateMeauserment { get; set; }
        public string TimeMeauserment { get; set; }
        public string[] Values { get; set; }
    }

    /// <summary>
    /// A calibration point of the head
    /// </summary>
    public class SetPoint
    {
        public ushort TPlungerReg { get; set; }
        public ushort TOffsetReg { get; set; }
        public string Temp { get; set; }
        public double Actual { get; set; }
        public double PT100 { get; set; }
        public double Offset { get; set; }
        public bool IsNotStabilized { get; set; }
    }
}
