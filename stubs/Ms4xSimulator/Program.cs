// Stand-in for the MS4x engine control unit: the console program around Simulator.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Ms4xSimulator
{
    internal static class Program
    {
        /// <summary>
        /// Ms4xSimulator PORT_PATH [--image FILE] [--voltage VOLTS]: answers on PORT_PATH until
        /// stopped with Ctrl+C.
        /// </summary>
        private static int Main(string[] args)
        {
            string linkPath = null, imagePath = null;
            decimal voltage = 12.6M;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--image":
                        imagePath = args[++i];
                        break;
                    case "--voltage":
                        voltage = decimal.Parse(args[++i], CultureInfo.InvariantCulture);
                        break;
                    default:
                        linkPath = args[i];
                        break;
                }
            }

            if (linkPath == null)
            {
                Console.Error.WriteLine("usage: Ms4xSimulator PORT_PATH [--image FILE] [--voltage VOLTS]");
                return 2;
            }

            var stop = new ManualResetEventSlim();
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, e => { e.Cancel = true; stop.Set(); });
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, e => { e.Cancel = true; stop.Set(); });
            using (new Simulator(linkPath, imagePath != null ? File.ReadAllBytes(imagePath) : null, voltage))
            {
                Console.WriteLine($"MS4x stand-in answering on {linkPath} at {voltage} V; Ctrl+C stops it.");
                stop.Wait();
            }

            return 0;
        }
    }
}
