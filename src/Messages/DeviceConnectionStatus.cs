namespace Flasher.UI.Avalon.Messages
{
    /// <summary>
    /// Sent by the connection when it opens and when it closes.
    /// </summary>
    internal class DeviceConnectionStatus
    {
        internal DeviceConnectionStatus(bool isConnected) => IsConnected = isConnected;

        internal bool IsConnected { get; }
    }
}
