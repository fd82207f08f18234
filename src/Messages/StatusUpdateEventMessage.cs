namespace Flasher.UI.Avalon.Messages
{
    /// <summary>
    /// A status or error text for the main window and the Write page.
    /// </summary>
    internal class StatusUpdateEventMessage
    {
        internal string Status { get; private set; }

        internal void Log(string text) => Status = text;
    }
}
