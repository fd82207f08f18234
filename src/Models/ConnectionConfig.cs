using System.IO.Ports;

namespace Flasher.UI.Avalon.Models
{
    /// <summary>
    /// Serial settings of the K-line cable: 9600 baud 8E1 unless set otherwise.
    /// </summary>
    internal class ConnectionConfig
    {
        internal ConnectionConfig(string portName) => PortName = portName;

        internal string PortName { get; }

        internal int BaudRate { get; init; } = 9600;

        internal int DataBits { get; init; } = 8;

        internal Parity Parity { get; init; } = Parity.Even;

        internal StopBits StopBits { get; init; } = StopBits.One;
    }
}
