namespace Flasher.UI.Avalon.Messages
{
    /// <summary>
    /// The Settings page's switches as the Write page takes them.
    /// </summary>
    internal class FileProgrammableChangedEventMessage
    {
        /// <summary>
        /// Safety checks off: an image whose firmware is not the unit's may be opened and written,
        /// and the battery is not checked.
        /// </summary>
        internal bool IsFileProgrammable { get; set; }

        /// <summary>
        /// Checksum correction off: the image is written as it is, changes and all.
        /// </summary>
        internal bool IsChecksumCorrectionDisabled { get; set; }
    }
}
