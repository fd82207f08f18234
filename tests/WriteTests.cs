/*
 * Writes images to the simulator through the Write page, whose firmware check runs at Open. A full
 * write leaves the simulator's flash equal to the image with both checksums rewritten. Low voltage
 * stops the write, and other firmware is refused at Open.
 */
using System;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Flasher.UI.Avalon.ViewModels;
using Ms4xSimulator;
using Xunit;

namespace Flasher.Tests
{
    public class WriteTests
    {
        /// <summary>
        /// An image as the Write page holds it after Open: the bytes loaded and the firmware
        /// checked against the unit's.
        /// </summary>
        internal static void Open(WriteViewModel write, byte[] image)
        {
            write.BinaryName = "image.bin";
            write.Set("_binaryFile", image);
            write.Call("CheckBinaryFirmwareVersion");
        }

        /// <summary>
        /// Random bytes with the unit's firmware, both checksums wrong.
        /// </summary>
        internal static byte[] ImageWithFirmware(string firmware)
        {
            var image = new byte[Simulator.ImageSize];
            new Random(7).NextBytes(image);
            // 0x100 is where the simulator reads its firmware, so this firmware decides whether
            // Open accepts the image.
            Encoding.ASCII.GetBytes(firmware).CopyTo(image, 0x100);
            // Inverting the last byte of each section changes the low byte of its stored checksum;
            // the sum leaves out the last two bytes, so the sum itself is not touched.
            image[0x6FFFF] = (byte)~image[0x6FFFF];
            image[0x7FFFF] = (byte)~image[0x7FFFF];
            return image;
        }

        internal static byte[] WithChecksumsCorrected(byte[] image)
        {
            var corrected = (byte[])image.Clone();
            Simulator.StoreChecksum(corrected, 0, 0x70000);
            Simulator.StoreChecksum(corrected, 0x70000, 0x80000);
            return corrected;
        }

        [AvaloniaFact]
        public async Task FullWriteFlashesTheImageWithItsChecksumsCorrected()
        {
            using var unit = await Unit.ConnectAsync();
            var write = unit.Page<WriteViewModel>();
            byte[] image = ImageWithFirmware("0110C6");
            byte[] expected = WithChecksumsCorrected(image);
            Open(write, image);

            await write.FullWriteButtonClickedCommand.Execute();
            Dispatcher.UIThread.RunJobs();

            Assert.Equal("0110C6", write.BinaryFirmwareVersion);
            // The simulator writes only onto erased bytes, and its blank image holds text and
            // checksums, so this match also needs those sections erased by request 0C first.
            Assert.Equal(expected, unit.Simulator.Memory);
            Assert.EndsWith("Write complete", write.Get<string>("StatusText"));
        }

        [AvaloniaFact]
        public async Task LowBatteryAndOtherFirmwareAreRefused()
        {
            using var unit = await Unit.ConnectAsync(voltage: 11.49M);
            var write = unit.Page<WriteViewModel>();
            // ConnectAsync without an image starts from BlankImage, so before is what unchanged
            // memory looks like.
            byte[] before = Simulator.BlankImage();

            Open(write, ImageWithFirmware("0110C6"));
            await write.FullWriteButtonClickedCommand.Execute();
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("Error: Battery voltage too low: 11.49", write.Get<string>("StatusText"));
            Assert.Equal(before, unit.Simulator.Memory);

            var mismatch = Assert.Throws<ArgumentException>(() => Open(write, ImageWithFirmware("0110C7")));
            Assert.Equal("Invalid binary file", mismatch.Message);
        }
    }
}
