using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Flasher.Core;
using Flasher.UI.Avalon.Enums;
using Flasher.UI.Avalon.Extensions;
using Flasher.UI.Avalon.Messages;
using ReactiveUI;

namespace Flasher.UI.Avalon.Models
{
    /// <summary>
    /// The K-line cable to the unit at DS2 address 0x12. A frame is ADDR LEN PAYLOAD.. XOR, LEN
    /// counting the whole frame; the cable echoes every byte sent; an answer's payload starts with
    /// its status.
    /// </summary>
    internal partial class EcuConnection
    {
        internal const int MaxBlock = 128;
        private const byte UnitAddress = 0x12;
        private const byte StatusDone = 0xA0;

        private readonly SerialPort _port = new SerialPort { ReadTimeout = 2000, WriteTimeout = 2000 };
        private bool _isSelected;

        internal int BaudRate => _port.BaudRate;

        internal EcuType EcuType { get; private set; }

        internal string HardwareNumber { get; private set; }

        internal string SoftwareNumber { get; private set; }

        internal string FirmwareVersion { get; private set; }

        internal string SerialNumber { get; private set; }

        internal string ProgrammingDate { get; private set; }

        internal string VehicleIdentificationNumber { get; private set; }

        internal void Connect(ConnectionConfig config)
        {
            _isSelected = false;
            _port.Close();
            _port.PortName = config.PortName;
            _port.BaudRate = config.BaudRate;
            _port.DataBits = config.DataBits;
            _port.Parity = config.Parity;
            _port.StopBits = config.StopBits;
            _port.Open();
            _isSelected = true;
            MessageBus.Current.SendOnUiThread(new DeviceConnectionStatus(true));
        }

        internal void Disconnect()
        {
            _isSelected = false;
            Close();
            MessageBus.Current.SendOnUiThread(new DeviceConnectionStatus(false));
        }

        /// <summary>
        /// Opens the chosen port again at the baud rate, after a job closed it.
        /// </summary>
        internal void Open(int baudRate)
        {
            if (!_isSelected)
            {
                throw new InvalidOperationException("No port selected");
            }

            _port.BaudRate = baudRate;
            if (!_port.IsOpen)
            {
                _port.Open();
            }
        }

        internal void ClearBuffer()
        {
            Open(BaudRate);
            _port.DiscardInBuffer();
        }

        /// <summary>
        /// Sends one frame and reads back the cable's echo of it.
        /// </summary>
        internal void SendFrame(byte[] address, byte[] payload)
        {
            Open(BaudRate);
            byte[] frame = address.Append((byte)(address.Length + payload.Length + 2)).Concat(payload).Append((byte)0).ToArray();
            frame[^1] = frame.Xor(frame.Length - 1);
            _port.Write(frame, 0, frame.Length);
            ReadExactly(frame.Length);
        }

        /// <summary>
        /// Reads one whole answer frame from the address, its checksum checked.
        /// </summary>
        internal byte[] ReceiveFrame(byte[] address)
        {
            byte[] head = ReadExactly(2);
            byte[] frame = head.Concat(ReadExactly(head[1] - head.Length)).ToArray();
            if (frame[0] != address[0] || frame.Xor(frame.Length - 1) != frame[^1])
            {
                throw new IOException("Invalid answer frame " + BitConverter.ToString(frame));
            }

            return frame;
        }

        /// <summary>
        /// Request 00: name, hardware number, software, firmware, serial, programming date and VIN.
        /// </summary>
        internal void Identify()
        {
            string identification = Encoding.ASCII.GetString(Request(0x00));
            EcuType = Enum.Parse<EcuType>(identification[..4]);
            HardwareNumber = identification[4..11];
            SoftwareNumber = identification[11..19];
            FirmwareVersion = identification[19..25];
            SerialNumber = identification[25..33];
            ProgrammingDate = identification[33..41];
            VehicleIdentificationNumber = identification[41..58];
        }

        internal byte[] ReadMemory(int address, int count) =>
            Request(address.ToBigEndian(3).Prepend((byte)0x06).Append((byte)count).ToArray());

        internal void EraseMemory(int address, int length) =>
            Request(address.ToBigEndian(3).Prepend((byte)0x0C).Concat(length.ToBigEndian(3)).ToArray());

        internal void WriteMemory(int address, byte[] data) =>
            Request(address.ToBigEndian(3).Prepend((byte)0x0D).Concat(data).ToArray());

        internal string GetECUFirmwareS() =>
            Encoding.ASCII.GetString(ReadMemory(FlasherEngine.FirmwareAddress, FlasherEngine.FirmwareLength));

        internal decimal GetBatteryVoltage()
        {
            byte[] millivolts = Request(0x0B);
            return (millivolts[0] << 8 | millivolts[1]) / 1000M;
        }

        internal void ResetAdaptation(byte channel) => Request(0x43, channel);

        /// <summary>
        /// Sends a request to the unit and returns the data of its answer, throwing when the unit
        /// refuses.
        /// </summary>
        private byte[] Request(params byte[] payload)
        {
            byte[] address = { UnitAddress };
            ClearBuffer();
            SendFrame(address, payload);
            byte[] frame = ReceiveFrame(address);
            if (frame[2] != StatusDone)
            {
                throw new IOException($"The unit refused request {payload[0]:X2} with status {frame[2]:X2}");
            }

            return frame[3..^1];
        }

        private byte[] ReadExactly(int count)
        {
            var data = new byte[count];
            for (int read = 0; read < count;)
            {
                read += _port.Read(data, read, count - read);
            }

            return data;
        }
    }
}
