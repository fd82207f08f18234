// Stand-in for the MS4x engine control unit: the pseudo-terminal that plays the K-line cable.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Ms4xSimulator
{
    /// <summary>
    /// A pseudo-terminal from libc whose slave side is linked at a path, so a program opens that
    /// path as its serial port while this side reads and writes the master.
    /// </summary>
    internal sealed class PseudoTerminal : IDisposable
    {
        private const int OpenReadWrite = 2;
        private const int OpenNoControllingTerminal = 0x100;
        private const short PollIn = 1;
        private const uint Speed38400 = 15;

        private readonly int _master;
        private readonly int _slave;
        private readonly string _linkPath;

        internal PseudoTerminal(string linkPath)
        {
            _master = posix_openpt(OpenReadWrite | OpenNoControllingTerminal);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
            {
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }

            string slaveName = Marshal.PtrToStringAnsi(ptsname(_master));
            // The slave stays open here too, so the master does not hang up between the program's
            // opens of the port.
            _slave = open(slaveName, OpenReadWrite | OpenNoControllingTerminal);
            _linkPath = linkPath;
            File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, slaveName);
        }

        /// <summary>
        /// Waits up to the timeout for bytes and returns those there are, none when it ran out.
        /// </summary>
        internal byte[] Read(int timeoutMilliseconds)
        {
            var pollFd = new PollFd { Fd = _master, Events = PollIn };
            if (poll(ref pollFd, 1, timeoutMilliseconds) <= 0 || (pollFd.Revents & PollIn) == 0)
            {
                return Array.Empty<byte>();
            }

            var buffer = new byte[4096];
            int count = (int)read(_master, buffer, buffer.Length);
            return count > 0 ? buffer[..count] : Array.Empty<byte>();
        }

        /// <summary>
        /// A pseudo-terminal drops parity, and glibc refuses a parity setting that the terminal
        /// dropped unless the speed changes with it. Setting the slave back to the terminal's own
        /// speed after each exchange lets the program open the port again at 9600 baud 8E1.
        /// </summary>
        internal void ResetSpeed()
        {
            var termios = new byte[64];
            if (tcgetattr(_slave, termios) == 0 && cfsetspeed(termios, Speed38400) == 0)
            {
                tcsetattr(_slave, 0, termios);
            }
        }

        internal void Write(byte[] data)
        {
            int written = 0;
            while (written < data.Length)
            {
                int count = (int)write(_master, data[written..], data.Length - written);
                if (count < 0)
                {
                    throw new IOException("Write failed: errno " + Marshal.GetLastWin32Error());
                }

                written += count;
            }
        }

        public void Dispose()
        {
            File.Delete(_linkPath);
            close(_slave);
            close(_master);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string path, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        [DllImport("libc", SetLastError = true)]
        private static extern nint read(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern nint write(int fd, byte[] buffer, nint count);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int cfsetspeed(byte[] termios, uint speed);

        [DllImport("libc", SetLastError = true)]
        private static extern int tcsetattr(int fd, int actions, byte[] termios);

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, ulong count, int timeoutMilliseconds);
    }
}
