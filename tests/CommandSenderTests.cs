/*
 * Sends DS2 frames from the command sender page to the simulator and checks what the page shows:
 * the answer frame for a good request, an error text for bad input, and a send command that cannot
 * run on a window with no unit.
 */
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Flasher.UI.Avalon.Services;
using Flasher.UI.Avalon.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class CommandSenderTests
    {
        private static async Task<string> SendAsync(CommandSenderViewModel sender, string destination, string command)
        {
            sender.Ds2Destination = destination;
            sender.Ds2Command = command;
            await sender.SendCommandButtonClickedCommand.Execute();
            Dispatcher.UIThread.RunJobs();
            return sender.Get<string>("StatusText");
        }

        [AvaloniaFact]
        public async Task SendingACommandShowsTheAnswerFrame()
        {
            using var unit = await Unit.ConnectAsync();

            string output = await SendAsync(unit.Page<CommandSenderViewModel>(), "12", "0B");

            // Request 0B asks for the battery voltage: 12.6 V is 12600 mV, 0x3138, so the answer
            // is address 12, length 6, status A0, then 31 38, and the XOR 12^06^A0^31^38 gives BD.
            Assert.Equal("[Sent] :  0B : 12 : [Read]\n>>> Response\n12 06 A0 31 38 BD", output.ReplaceLineEndings("\n"));
        }

        [AvaloniaFact]
        public async Task BadInputShowsAnErrorAndSendIsOffWithoutAUnit()
        {
            using var unit = await Unit.ConnectAsync();
            var sender = unit.Page<CommandSenderViewModel>();

            Assert.Equal("[Error]: Invalid input 'blank'", await SendAsync(sender, " ", "00"));
            Assert.Equal("[Error]: Invalid input 'out of range'", await SendAsync(sender, "12", "0"));

            var window = new MainWindowViewModel(new FlashingService());
            await window.WindowOpenedCommand.Execute(null);
            Dispatcher.UIThread.RunJobs();
            // Index 3 is Command Sender in the menu order that MainWindowTests checks, and this
            // window never chose a port.
            var idle = (CommandSenderViewModel)window.Pages[3];
            Assert.False(await idle.SendCommandButtonClickedCommand.CanExecute.FirstAsync());
        }
    }
}
