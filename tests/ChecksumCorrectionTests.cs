/*
 * Drives the checksum correction page through its private members and checks the result against
 * the simulator's own checksum rule: both sections are rewritten, three progress lines come out,
 * and a 64 KiB image is refused.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Flasher.UI.Avalon.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class ChecksumCorrectionTests
    {
        [AvaloniaFact]
        public async Task OpeningAnImageCorrectsBothChecksumsAndRefusesAWrongSize()
        {
            using var unit = await Unit.ConnectAsync();
            var page = unit.Page<ChecksumCorrectionViewModel>();
            byte[] image = WriteTests.ImageWithFirmware("0110C6");
            byte[] expected = WriteTests.WithChecksumsCorrected(image);
            var lines = new List<string>();

            // As Open does: the page is reset, the file's bytes are taken and then corrected.
            page.Update();
            page.Set("_binary", image);
            page.Call("CorrectChecksums", new Progress<string>(lines.Add));
            // Progress posts each report to the synchronization context it captured, so the UI
            // thread's jobs must run here before lines is counted.
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(expected, page.Get<byte[]>("_binary"));
            Assert.Equal(3, lines.Count);
            Assert.StartsWith("Program checksum corrected: ", lines[1]);
            Assert.StartsWith("Calibration checksum corrected: ", lines[2]);

            page.Set("_binary", new byte[0x10000]);
            // Call rethrows the method's own exception, so the ArgumentException reaches
            // Assert.Throws unwrapped; 65536 is 0x10000 and 524288 is the full 0x80000 image.
            var wrongSize = Assert.Throws<ArgumentException>(() => page.Call("CorrectChecksums", new Progress<string>()));
            Assert.Equal("The image has 65536 bytes, not 524288", wrongSize.Message);
        }
    }
}
