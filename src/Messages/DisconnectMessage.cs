namespace Flasher.UI.Avalon.Messages
{
    /// <summary>
    /// Asks the main window to close the connection.
    /// </summary>
    internal class DisconnectMessage
    {
    }
}
