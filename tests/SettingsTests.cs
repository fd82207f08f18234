/*
 * Checks that the two settings switches let a partial write through with a low battery and other
 * firmware, and leave its checksums as they are, and that switching them back makes Open refuse
 * the same image.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Flasher.UI.Avalon.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class SettingsTests
    {
        [AvaloniaFact]
        public async Task TheSwitchesTurnOffTheWritesChecksAndChecksumCorrection()
        {
            using var unit = await Unit.ConnectAsync(voltage: 11.2M);
            var settings = unit.Page<SettingsViewModel>();
            var write = unit.Page<WriteViewModel>();
            byte[] image = WriteTests.ImageWithFirmware("0110C7");

            settings.DisableSafetyChecks = true;
            settings.DisableChecksumCorrection = true;
            WriteTests.Open(write, (byte[])image.Clone());
            await write.PartialWriteButtonClickedCommand.Execute();

            // Equal to the image as it was made, last byte still inverted, so no checksum was
            // corrected.
            Assert.Equal(image[0x70000..], unit.Simulator.Memory[0x70000..]);

            settings.DisableSafetyChecks = false;
            settings.DisableChecksumCorrection = false;
            Assert.Throws<ArgumentException>(() => WriteTests.Open(write, image));
        }
    }
}
