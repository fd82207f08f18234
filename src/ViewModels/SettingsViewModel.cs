/*
 * Holds two switches, for safety checks and for checksum correction, and broadcasts both on the
 * MessageBus each time either one is set. It also shows the assembly version.
 */
using System;
using System.Reactive;
using Avalonia.Input;
using Flasher.UI.Avalon.Properties;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public class SettingsViewModel : ViewModelBase, INavigationViewModel
    {
        private bool disableSafetyChecks, disableChecksumCorrection;
        private string icon = Resources.SettingsIcon;
        private string displayName = Resources.Settings;
        public string Icon { get => icon; set => icon = value; }
        public string DisplayName { get => displayName; set => displayName = value; }
        /// <summary>
        /// SendSettingsMessage runs on every set, even when the value is unchanged. The message
        /// carries both flags, so receivers get the full current state.
        /// </summary>
        public bool DisableSafetyChecks { get => disableSafetyChecks; set { this.RaiseAndSetIfChanged(ref disableSafetyChecks, value); SendSettingsMessage(); } }
        public bool DisableChecksumCorrection { get => disableChecksumCorrection; set { this.RaiseAndSetIfChanged(ref disableChecksumCorrection, value); SendSettingsMessage(); } }

        private string? versionNumber;
        public string? VersionNumber { get => versionNumber; set => this.RaiseAndSetIfChanged(ref versionNumber, value); }

        private readonly ReactiveCommand<PointerPressedEventArgs, Unit> userControlPointerPressedCommand;
        public ReactiveCommand<PointerPressedEventArgs, Unit> UserControlPointerPressedCommand { get => userControlPointerPressedCommand; }

        public SettingsViewModel()
        {  
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            VersionNumber = string.Format("Version {0}.{1}.{2}", version.Major, version.Minor, version.Build);

            userControlPointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnUserControlPointerPressedCommand);
        }

        public void Initialize()
        {
            WorkFinished();
        }

        /// <summary>
        /// Navigating here does nothing beyond Initialize; the switch values are kept.
        /// </summary>
        public void Navigate() => Initialize();

        #region CommandProcessing

        private void OnUserControlPointerPressedCommand(PointerPressedEventArgs obj)
        {
            OnIsViewEnabledChanged();
        }

        private void SendSettingsMessage()
        {
            // A new message is built for each change and filled from both current property values,
            // not just the one that changed.
            var settingsMessage = new FlasherMessages.SettingsMessage();

            settingsMessage.DisableSafetyChecks(DisableSafetyChecks);
            settingsMessage.DisableChecksumCorrection(DisableChecksumCorrection);

            MessageBus.Current.SendMessage(settingsMessage);
        }

        #endregion

    }
}
