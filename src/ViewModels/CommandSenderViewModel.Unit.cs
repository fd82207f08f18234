/*
 * Holds the command page's unit connection, refreshes the page on navigation and appends splash
 * text to its output.
 */
using Flasher.UI.Avalon.Models;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class CommandSenderViewModel
    {
        private EcuConnection _ecu;

        public void Navigate() => Update();

        private void SetSplash(string splash) => AppendStatus(splash);
    }
}
