namespace Flasher.UI.Avalon.ViewModels
{
    /// <summary>
    /// Messages between the pages and the unit's jobs.
    /// </summary>
    internal static class FlasherMessages
    {
        /// <summary>
        /// One adaptation channel of the identified unit.
        /// </summary>
        internal class dlgAdaptationChannel
        {
            internal dlgAdaptationChannel(byte channel, string name)
            {
                Channel = channel;
                Name = name;
            }

            internal byte Channel { get; }

            internal string Name { get; }
        }

        /// <summary>
        /// The outcome of resetting one adaptation channel.
        /// </summary>
        internal class dlgAdaptationResult
        {
            private readonly string _result;

            internal dlgAdaptationResult(string result) => _result = result;

            internal string Result() => _result;
        }

        /// <summary>
        /// The Settings page's switches, sent as the Write page's message.
        /// </summary>
        internal class SettingsMessage : Messages.FileProgrammableChangedEventMessage
        {
            internal void DisableSafetyChecks(bool disable) => IsFileProgrammable = disable;

            internal void DisableChecksumCorrection(bool disable) => IsChecksumCorrectionDisabled = disable;
        }
    }
}
