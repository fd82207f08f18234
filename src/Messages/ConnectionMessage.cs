using Flasher.UI.Avalon.Models;

namespace Flasher.UI.Avalon.Messages
{
    /// <summary>
    /// Asks the main window to open the connection with these settings.
    /// </summary>
    internal class ConnectionMessage
    {
        internal ConnectionMessage(ConnectionConfig connectionConfig) => ConnectionConfig = connectionConfig;

        internal ConnectionConfig ConnectionConfig { get; }
    }
}
