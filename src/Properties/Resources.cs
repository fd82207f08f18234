/*
 * Fixed page titles, icon paths and message fragments for the pages.
 */
namespace Flasher.UI.Avalon.Properties
{
    /// <summary>
    /// The texts and icon names of the pages.
    /// </summary>
    internal static class Resources
    {
        internal const string Read = "Read";
        internal const string ReadIcon = "/Resources/icons8-download-30.png";
        internal const string RemoveAdaptations = "Reset adaptations";
        internal const string RemoveAdaptationsIcon = "/Resources/icons8-reset-30.png";
        internal const string Settings = "Settings";
        internal const string SettingsIcon = "/Resources/icons8-settings-30.png";
        /// <summary>
        /// Prefixes; the error's message is appended after the colon and space.
        /// </summary>
        internal const string CouldNotRead = "Could not read: ";
        internal const string CouldNotClose = "Could not close: ";
        /// <summary>
        /// A format string for a size in kilobytes: string.Format with 512 gives 512KB.
        /// </summary>
        internal const string SizeInKiloBytes = "{0}KB";
        /// <summary>
        /// Joins the parts of a suggested file name.
        /// </summary>
        internal const string FileNameSeparator = "_";
    }
}
