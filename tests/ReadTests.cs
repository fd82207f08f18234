/*
 * Reads the simulator's flash through the Read page. A full read returns the whole image and
 * offers to save it. A partial read returns the part from 0x70000. A page with no unit does
 * nothing, and an abort in mid-read leaves no result.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Flasher.Core;
using Flasher.UI.Avalon.Services;
using Flasher.UI.Avalon.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class ReadTests
    {
        [AvaloniaFact]
        public async Task FullAndPartialReadsReturnTheUnitsImage()
        {
            var image = new byte[Ms4xSimulator.Simulator.ImageSize];
            // Random contents from a fixed seed, so any wrong offset or dropped block changes the
            // result.
            new Random(4).NextBytes(image);
            using var unit = await Unit.ConnectAsync(image);
            var read = unit.Page<ReadViewModel>();

            var engine = read.Get<FlasherEngine>("engine");
            string software = Encoding.ASCII.GetString(image, 0x70010, 8);

            await read.FullReadButtonClickedCommand.Execute();
            Assert.Equal(image, read.Get<byte[]>("readResult"));
            Assert.True(read.IsSaveVisible);
            Assert.Equal(software, engine.GetSoftwareVersion(read.Get<byte[]>("readResult")));

            await read.PartialReadButtonClickedCommand.Execute();
            // The partial part is the last 0x10000 bytes, so the software number sits 0x10 into it
            // and must still be found there.
            Assert.Equal(image[0x70000..], read.Get<byte[]>("readResult"));
            Assert.Equal(software, engine.GetSoftwareVersion(read.Get<byte[]>("readResult")));
        }

        [AvaloniaFact]
        public async Task ReadsDoNothingWithoutAUnitAndAbortLeavesNothingToSave()
        {
            var idle = new MainWindowViewModel(new FlashingService()).Pages[0];
            await ((ReadViewModel)idle).FullReadButtonClickedCommand.Execute();
            Assert.Equal(string.Empty, idle.Get<string>("StatusText"));

            using var unit = await Unit.ConnectAsync();
            var read = unit.Page<ReadViewModel>();
            Task reading = read.FullReadButtonClickedCommand.Execute().ToTask();
            // Waits until the read is under way, running the UI thread's jobs on each pass, so
            // that the abort lands during the read and not before or after it.
            while (read.ReadProgress < 5)
            {
                await Task.Delay(10);
                Dispatcher.UIThread.RunJobs();
            }

            await read.AbortButtonClickedCommand.Execute();
            await reading;
            Dispatcher.UIThread.RunJobs();

            Assert.False(read.IsSaveVisible);
            Assert.Null(read.Get<byte[]>("readResult"));
            Assert.Contains("Could not read: The operation was canceled.", read.Get<string>("StatusText"));
        }
    }
}
