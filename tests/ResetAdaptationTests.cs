/*
 * Resets chosen adaptation channels through the reset page and checks the simulator's learnt
 * values: only the selected channels go to zero, the status names them, and the choices are
 * cleared.
 */
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Flasher.UI.Avalon.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class ResetAdaptationTests
    {
        [AvaloniaFact]
        public async Task TheUnitsChannelsAreListedOnceAndTheSelectedOnesReset()
        {
            using var unit = await Unit.ConnectAsync();
            // Connecting already identified the unit, so this second identify checks that the
            // channel list is not doubled.
            await unit.Window.IdentifyButtonClickedCommand.Execute();
            Dispatcher.UIThread.RunJobs();
            var page = unit.Page<ResetAdaptationViewModel>();
            Assert.Equal(new[] { "Idle speed", "Mixture", "Knock", "Throttle" }, page.Adaptations.Select(a => a.Name));

            page.Adaptations[0].IsSelected = true;
            page.Adaptations[2].IsSelected = true;
            await page.ClearButtonClickedCommand.Execute();
            Dispatcher.UIThread.RunJobs();

            // Ordered by key, the values are channels 1 to 4: the selected first and third are
            // zero, while mixture 0x42 and throttle 0x84 keep their starting values.
            Assert.Equal(new byte[] { 0, 0x42, 0, 0x84 }, unit.Simulator.LearntValues.OrderBy(v => v.Key).Select(v => v.Value));
            Assert.Equal("Idle speed: reset\nKnock: reset", page.Get<string>("StatusText").ReplaceLineEndings("\n"));
            Assert.DoesNotContain(page.Adaptations, a => a.IsSelected);
        }
    }
}
