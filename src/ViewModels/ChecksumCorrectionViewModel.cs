/*
 * Lets the user open a binary, correct its checksums through the _ecu object and save the result.
 * Opening resets the state with Update, reads the file and then runs CorrectChecksums on the
 * loaded bytes in place. Saving writes _binary under BinaryName. The base class's work state
 * (WorkStarted, WorkFinished, IsNoWorkOngoing) gates both actions, and their progress callbacks
 * append text to the shared status.
 */
using Flasher.Core;
using Avalonia.Input;
using System;
using System.Threading.Tasks;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using System.Reactive;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class ChecksumCorrectionViewModel : ViewModelBase, INavigationViewModel
    {
        private string _binaryName;
        private string _binaryFirmwareVersion;
        /// <summary>
        /// Holds the opened file's bytes, which CorrectChecksums rewrites by ref; null means
        /// nothing is loaded, and IsSaveAllowed then blocks saving.
        /// </summary>
        private byte[] _binary;
        private string _icon;
        private string _displayName;
        private bool _isSaveEnabled;

        public string Icon
        {
            get => _icon;
            set => _icon = value;
        }

        public string DisplayName
        {
            get => _displayName;
            set => _displayName = value;
        }

        public string BinaryName
        {
            get => _binaryName;
            set => this.RaiseAndSetIfChanged(ref _binaryName, value);
        }

        public string BinaryFirmwareVersion
        {
            get => _binaryFirmwareVersion;
            set => this.RaiseAndSetIfChanged(ref _binaryFirmwareVersion, value);
        }

        public bool IsSaveEnabled
        {
            get => _isSaveEnabled;
            set => this.RaiseAndSetIfChanged(ref _isSaveEnabled, value);
        }

        private readonly ReactiveCommand<PointerPressedEventArgs, Unit> _userControlPointerPressedCommand;
        public ReactiveCommand<PointerPressedEventArgs, Unit> UserControlPointerPressedCommand => _userControlPointerPressedCommand;

        private readonly ReactiveCommand<Unit, Unit> _openButtonClickedCommand;
        public ReactiveCommand<Unit, Unit> OpenButtonClickedCommand => _openButtonClickedCommand;

        private readonly ReactiveCommand<Unit, Unit> _saveButtonClickedCommand;
        public ReactiveCommand<Unit, Unit> SaveButtonClickedCommand => _saveButtonClickedCommand;

        /// <summary>
        /// Clears the loaded binary and the shown names, so save stays disallowed until a new file
        /// is opened. The unit stays, since the correction needs it.
        /// </summary>
        public void Update()
        {
            _binary = null;
            BinaryName = string.Empty;
            BinaryFirmwareVersion = string.Empty;
            base.ClearStatus();
        }

        /// <summary>
        /// The event args are ignored; any press on the control just calls the base class's
        /// OnIsViewEnabledChanged.
        /// </summary>
        private void UserControlPointerPressed(PointerPressedEventArgs e) => OnIsViewEnabledChanged();

        private async Task OpenButtonClickedAsync()
        {
            if (!IsOpenAllowed)
            {
                return;
            }

            try
            {
                WorkStarted();

                // Runs after WorkStarted, so the reset happens while the view already counts as
                // busy.
                Update();

                var workProgress = new Progress<string>(WorkOutput);

                // A null result leaves nothing loaded, because Update has already cleared _binary.
                OpenFileResult result = await OpenFile();

                if (result != null)
                {
                    BinaryName = result.Filename;
                    _binary = result.FileAsBytes;

                    // The correction runs synchronously at this point; anything it throws, such as
                    // the null-_ecu ArgumentException, lands in the catch, which clears the binary
                    // again.
                    WorkFinished();
                    CorrectChecksums(workProgress);
                }
            }
            catch (Exception ex)
            {
                // Clearing on failure keeps a binary that was only partly loaded or never
                // corrected from being saved.
                Update();
                WorkOutput("[Error]: " + ex.Message);
            }
            finally
            {
                WorkFinished();
                // Save is re-evaluated only after WorkFinished, because IsSaveAllowed requires that
                // no work is ongoing.
                IsSaveEnabled = IsSaveAllowed;
            }
        }

        private async Task SaveButtonClickedAsync()
        {
            if (!IsSaveAllowed)
            {
                return;
            }

            try
            {
                WorkStarted();

                var workProgress = new Progress<string>(SaveWorkOutput);
                // The save task is stored in WorkTask and then awaited; BinaryName and the
                // corrected _binary are passed as they stand.
                WorkTask = SaveFile(workProgress, BinaryName, _binary);

                await WorkTask;
            }
            catch (Exception ex)
            {
                // A failed save also drops the loaded binary, so the file has to be reopened
                // before saving again.
                Update();
                WorkOutput("[Error]: " + ex.Message);
            }
            finally
            {
                WorkFinished();
            }
        }

        private void OnSetProgramSplash(SetProgramSplash message) => SetSplash(message.GetSplash());

        /// <summary>
        /// Opening needs only an enabled view with no work running; saving additionally needs bytes
        /// to be loaded.
        /// </summary>
        private bool IsOpenAllowed => IsViewEnabled && IsNoWorkOngoing;
        private bool IsSaveAllowed => IsViewEnabled && _binary != null && IsNoWorkOngoing;

        private void CorrectChecksums(IProgress<string> workProgress)
        {
            if (_binary != null && _ecu != null)
            {
                if (workProgress != null)
                {
                    workProgress.Report("Starting...");
                }

                // _binary is passed by ref, so the correction may replace the array as well as
                // change its contents.
                _ecu.PerformSectionCorrection(ref _binary, workProgress);
            }
            else
            {
                // Raised when either input is missing; OpenButtonClickedAsync catches it and shows
                // it as an [Error] status line.
                throw new ArgumentException("Binary is null / Ecu is null");
            }
        }

        private void WorkOutput(string output) => AppendStatus(output);

        /// <summary>
        /// Save progress goes to the same status text as open progress.
        /// </summary>
        private void SaveWorkOutput(string output) => AppendStatus(output);
    }
}
