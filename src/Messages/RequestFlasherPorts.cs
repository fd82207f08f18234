using Flasher.UI.Avalon.Models;
using Flasher.UI.Avalon.Services;

namespace Flasher.UI.Avalon.Messages
{
    /// <summary>
    /// Hands the flashing service to the pages, which take their unit objects from it; there are
    /// none while no unit is identified.
    /// </summary>
    internal class RequestFlasherPorts
    {
        internal RequestFlasherPorts(IFlashingService flashingService) => FlashingService = flashingService;

        internal IFlashingService FlashingService { get; }

        internal EcuConnection GetEcu() => FlashingService.Identification != null ? FlashingService.Connection : null;
    }
}
