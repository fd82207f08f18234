/*
 * Checks that a refusal from the unit comes out of the connection as an IOException: channel 9 is
 * not among the simulator's learnt channels, so request 43 gets status B0.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Flasher.UI.Avalon.Models;
using Flasher.UI.Avalon.ViewModels;
using Xunit;

namespace Flasher.Tests
{
    public class ConnectionTests
    {
        [AvaloniaFact]
        public async Task ARequestTheUnitRefusesFailsWithItsStatus()
        {
            using var unit = await Unit.ConnectAsync();
            var connection = unit.Page<CommandSenderViewModel>().Get<EcuConnection>("_ecu");

            var refused = Assert.Throws<IOException>(() => connection.ResetAdaptation(9));

            Assert.Equal("The unit refused request 43 with status B0", refused.Message);
        }
    }
}
