// Stand-in for the MS4x engine control unit (these machines have none): answers the unit's DS2
// requests over a pseudo-terminal from a flash image held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace Ms4xSimulator
{
    public sealed class Simulator : IDisposable
    {
        public const int ImageSize = 0x80000;
        private const byte Address = 0x12;
        private const int MaxBlock = 128;
        private const int FirmwareAddress = 0x100;
        private const int SoftwareAddress = 0x70010;
        private const byte Done = 0xA0, Rejected = 0xA2, BadParameter = 0xB0;

        private readonly PseudoTerminal _terminal;
        private readonly Thread _thread;
        private volatile bool _running = true;

        /// <summary>
        /// Starts answering on a pseudo-terminal linked at linkPath, from a copy of image (a blank
        /// image when null).
        /// </summary>
        public Simulator(string linkPath, byte[] image = null, decimal voltage = 12.6M)
        {
            Memory = image != null ? (byte[])image.Clone() : BlankImage();
            Voltage = voltage;
            _terminal = new PseudoTerminal(linkPath);
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public byte[] Memory { get; }

        public decimal Voltage { get; set; }

        /// <summary>
        /// Learnt value of each adaptation channel: 1 idle speed, 2 mixture, 3 knock, 4 throttle.
        /// </summary>
        public Dictionary<byte, byte> LearntValues { get; } = new() { [1] = 0x21, [2] = 0x42, [3] = 0x63, [4] = 0x84 };

        /// <summary>
        /// Blank flash with firmware 0110C6 and software 75193080, both checksums valid.
        /// </summary>
        public static byte[] BlankImage()
        {
            var image = Enumerable.Repeat((byte)0xFF, ImageSize).ToArray();
            Encoding.ASCII.GetBytes("0110C6").CopyTo(image, FirmwareAddress);
            Encoding.ASCII.GetBytes("75193080").CopyTo(image, SoftwareAddress);
            StoreChecksum(image, 0x00000, 0x70000);
            StoreChecksum(image, 0x70000, 0x80000);
            return image;
        }

        /// <summary>
        /// A section ends with the big-endian 16-bit sum of its other bytes.
        /// </summary>
        public static void StoreChecksum(byte[] image, int start, int end)
        {
            int sum = 0;
            for (int i = start; i < end - 2; i++)
            {
                sum += image[i];
            }

            image[end - 2] = (byte)(sum >> 8);
            image[end - 1] = (byte)sum;
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join();
            _terminal.Dispose();
        }

        private void Run()
        {
            var received = new List<byte>();
            while (_running)
            {
                received.AddRange(_terminal.Read(100));
                _terminal.ResetSpeed();
                // A frame is ADDR LEN PAYLOAD.. XOR, LEN counting the whole frame.
                while (received.Count >= 2 && received.Count >= received[1])
                {
                    if (received[1] < 3)
                    {
                        received.RemoveAt(0);
                        continue;
                    }

                    byte[] frame = received.Take(received[1]).ToArray();
                    received.RemoveRange(0, frame.Length);
                    // The cable echoes every byte sent.
                    _terminal.Write(frame);
                    if (frame[0] == Address && Xor(frame, frame.Length - 1) == frame[^1])
                    {
                        _terminal.Write(Frame(Answer(frame[2..^1])));
                    }
                }
            }
        }

        private byte[] Answer(byte[] request)
        {
            if (request.Length == 0)
            {
                return new[] { Rejected };
            }

            int address = request.Length >= 4 ? request[1] << 16 | request[2] << 8 | request[3] : 0;
            switch (request[0])
            {
                case 0x00:
                    string identification = "MS42" + "1430844" + Ascii(SoftwareAddress, 8) + Ascii(FirmwareAddress, 6)
                        + "00012345" + "20040315" + "VIN0STANDIN000001";
                    return Reply(Encoding.ASCII.GetBytes(identification));
                case 0x06 when request.Length == 5 && request[4] is >= 1 and <= MaxBlock && address + request[4] <= ImageSize:
                    return Reply(Memory[address..(address + request[4])]);
                case 0x0B:
                    int millivolts = (int)(Voltage * 1000);
                    return Reply(new[] { (byte)(millivolts >> 8), (byte)millivolts });
                case 0x0C when request.Length == 7:
                    int length = request[4] << 16 | request[5] << 8 | request[6];
                    if (address + length > ImageSize)
                    {
                        break;
                    }

                    Array.Fill(Memory, (byte)0xFF, address, length);
                    return Reply();
                case 0x0D when request.Length is >= 5 and <= 4 + MaxBlock && address + request.Length - 4 <= ImageSize:
                    // Flash takes data on erased bytes only.
                    if (Memory.Skip(address).Take(request.Length - 4).Any(b => b != 0xFF))
                    {
                        break;
                    }

                    request[4..].CopyTo(Memory, address);
                    return Reply();
                case 0x43 when request.Length == 2:
                    if (!LearntValues.ContainsKey(request[1]))
                    {
                        break;
                    }

                    LearntValues[request[1]] = 0;
                    return Reply();
                case 0x06 or 0x0C or 0x0D or 0x43:
                    break;
                default:
                    return new[] { Rejected };
            }

            return new[] { BadParameter };
        }

        private static byte[] Reply(params byte[] data) => data.Prepend(Done).ToArray();

        private string Ascii(int address, int count) => Encoding.ASCII.GetString(Memory, address, count);

        private static byte[] Frame(byte[] payload)
        {
            var frame = new byte[payload.Length + 3];
            frame[0] = Address;
            frame[1] = (byte)frame.Length;
            payload.CopyTo(frame, 2);
            frame[^1] = Xor(frame, frame.Length - 1);
            return frame;
        }

        private static byte Xor(byte[] data, int count)
        {
            byte xor = 0;
            for (int i = 0; i < count; i++)
            {
                xor ^= data[i];
            }

            return xor;
        }
    }
}
