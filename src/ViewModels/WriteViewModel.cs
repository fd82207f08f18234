/*
 * Drives the write screen. The user opens a binary file, its firmware version is checked and
 * shown, and then a full or partial write runs as a thread-pool task that reports status and
 * progress back through Progress<T> callbacks. IsOpenAllowed and IsWriteAllowed gate opening and
 * writing: both need an enabled view and no Running WorkTask, and writing also needs MS4x and
 * FlasherEngine set. Each write gets a token from BeginWork and shows the cancel control, and
 * FinaliseAfterWork closes MS4x and re-enables the view whatever the outcome. Handlers for status
 * and file-programmable messages update the status text and the flags used when validating a file.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Flasher.UI.Avalon.Messages;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class WriteViewModel : ViewModelBase, INavigationViewModel
    {
        /// <summary>
        /// Bytes of the loaded file, null when none is loaded. PrepareBinaryFile passes this field
        /// by ref, so the engine may replace or change the array.
        /// </summary>
        private byte[] _binaryFile;
        private int _writeProgress;
        private bool _cancelVisible;
        /// <summary>
        /// Set only by OnFileProgrammableChanged. When true, CheckBinaryFirmwareVersion accepts a
        /// file even if its firmware version does not match.
        /// </summary>
        private bool _fileProgrammable;
        private bool _checksumCorrectionDisabled;
        private string _binaryName;
        private string _binaryFirmwareVersion;
        private string _icon;
        private string _displayName;
        private readonly ReactiveCommand<PointerPressedEventArgs, Unit> _userControlPointerPressedCommand;
        private readonly ReactiveCommand<Unit, Unit> _openButtonClickedCommand;
        private readonly ReactiveCommand<Unit, Unit> _abortButtonClickedCommand;
        private readonly ReactiveCommand<Unit, Unit> _fullWriteButtonClickedCommand;
        private readonly ReactiveCommand<Unit, Unit> _partialWriteButtonClickedCommand;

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

        public bool IsCancelVisible
        {
            get => _cancelVisible;
            set => this.RaiseAndSetIfChanged(ref _cancelVisible, value);
        }

        public int WriteProgress
        {
            get => _writeProgress;
            set => this.RaiseAndSetIfChanged(ref _writeProgress, value);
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

        /// <summary>
        /// Checked when a write is clicked, so a click while a previous WorkTask is still Running
        /// is ignored without any message.
        /// </summary>
        private bool IsWriteAllowed => IsViewEnabled && MS4x != null && FlasherEngine != null && IsNoWorkOngoing;

        private bool IsOpenAllowed => IsViewEnabled && IsNoWorkOngoing;

        public ReactiveCommand<PointerPressedEventArgs, Unit> UserControlPointerPressedCommand => _userControlPointerPressedCommand;

        public ReactiveCommand<Unit, Unit> OpenButtonClickedCommand => _openButtonClickedCommand;

        public ReactiveCommand<Unit, Unit> AbortButtonClickedCommand => _abortButtonClickedCommand;

        public ReactiveCommand<Unit, Unit> FullWriteButtonClickedCommand => _fullWriteButtonClickedCommand;

        public ReactiveCommand<Unit, Unit> PartialWriteButtonClickedCommand => _partialWriteButtonClickedCommand;

        /// <summary>
        /// Resets the screen: progress goes to 0, cancel is hidden, and the loaded file, its name,
        /// its version and the status are all cleared. OpenButtonClickedAsync calls this before
        /// showing the dialog, so a cancelled dialog leaves no file loaded.
        /// </summary>
        public void Enter()
        {
            WriteProgress = 0;
            IsCancelVisible = false;

            ClearBinaryFile();
            ClearStatus();
        }

        private void PointerPressed(PointerPressedEventArgs args)
        {
            // A press anywhere on the control re-broadcasts the current enabled state without
            // changing it.
            OnIsViewEnabledChanged();
        }

        private void CancelButtonClicked()
        {
            // Cancels only the token from the latest BeginWork. A running job stops only if it
            // observes that token.
            CancelWork();
        }

        /// <summary>
        /// Runs on the UI context. It disables the view, resets state and shows the dialog, then
        /// takes the name and bytes and validates them. CheckBinaryFirmwareVersion throws for a
        /// rejected file.
        /// </summary>
        private async Task OpenButtonClickedAsync()
        {
            if (IsOpenAllowed)
            {
                try
                {
                    WorkStarted();
                    Enter();
                    OpenFileResult result = await OpenFile();

                    if (result != null)
                    {
                        BinaryName = result.Filename;
                        _binaryFile = result.FileAsBytes;
                        CheckBinaryFirmwareVersion();
                    }
                }
                catch (Exception ex)
                {
                    // Clears the BinaryName and _binaryFile assigned before a failed check, so no
                    // rejected file stays loaded. Then it writes the error into the emptied
                    // status.
                    Enter();
                    AppendStatus("Error: " + ex.Message);
                }
                finally
                {
                    WorkFinished();
                }
            }
        }

        private async Task FullWriteButtonClickedAsync()
        {
            if (IsWriteAllowed)
            {
                try
                {
                    WorkStarted();

                    // Progress<T> captures the UI synchronization context when it is created here,
                    // so reports from the background task update AppendStatus and WriteProgress on
                    // that context.
                    IProgress<string> status = new Progress<string>(message => AppendStatus(message));
                    IProgress<int> progress = new Progress<int>(value => WriteProgress = value);
                    CancellationToken cancellationToken = BeginWork();

                    IsCancelVisible = true;
                    // The token given to Task.Run only stops the task from starting if it is
                    // already cancelled. Stopping mid-write depends on FullWrite observing the
                    // token. Storing WorkTask makes IsNoWorkOngoing false while the task runs.
                    WorkTask = Task.Run(() => FullWrite(CurrentBaudrate, status, progress, cancellationToken), cancellationToken);
                    await WorkTask;
                }
                catch (Exception ex)
                {
                    // Errors, including cancellation of the awaited task, become an "Error:"
                    // status line instead of propagating.
                    AppendStatus("Error: " + ex.Message);
                }
                finally
                {
                    // Runs after success, failure and cancellation: it closes the connection,
                    // re-enables the view and hides cancel.
                    FinaliseAfterWork();
                }
            }
        }

        /// <summary>
        /// Mirrors FullWriteButtonClickedAsync step by step and differs only in calling
        /// PartialWrite, so setup and cleanup changes apply to both.
        /// </summary>
        private async Task PartialWriteButtonClickedAsync()
        {
            if (IsWriteAllowed)
            {
                try
                {
                    WorkStarted();

                    IProgress<string> status = new Progress<string>(message => AppendStatus(message));
                    IProgress<int> progress = new Progress<int>(value => WriteProgress = value);
                    CancellationToken cancellationToken = BeginWork();

                    IsCancelVisible = true;
                    WorkTask = Task.Run(() => PartialWrite(CurrentBaudrate, status, progress, cancellationToken), cancellationToken);
                    await WorkTask;
                }
                catch (Exception ex)
                {
                    AppendStatus("Error: " + ex.Message);
                }
                finally
                {
                    FinaliseAfterWork();
                }
            }
        }

        private void OnStatusUpdateReceived(StatusUpdateEventMessage message)
        {
            AppendStatus(message.Status);
        }

        private void OnFileProgrammableChanged(FileProgrammableChangedEventMessage message)
        {
            // Keeps the flags from the latest message. _fileProgrammable affects only files
            // validated after the message arrives.
            _fileProgrammable = message.IsFileProgrammable;
            _checksumCorrectionDisabled = message.IsChecksumCorrectionDisabled;
        }

        private void FinaliseAfterWork()
        {
            // ClosePort catches its own failure, so WorkFinished and hiding cancel still run if
            // closing fails.
            ClosePort();
            WorkFinished();
            IsCancelVisible = false;
        }

        private void ClearBinaryFile()
        {
            _binaryFile = null;
            BinaryFirmwareVersion = string.Empty;
            BinaryName = string.Empty;
        }

        /// <summary>
        /// Accepts the file when FlasherEngine reports a matching firmware version or the
        /// programmable flag is set, and then shows the version read from the file. Otherwise it
        /// throws ArgumentException and leaves BinaryFirmwareVersion unchanged. FlasherEngine must
        /// be set here, because opening does not check it.
        /// </summary>
        private void CheckBinaryFirmwareVersion()
        {
            if (_binaryFile != null)
            {
                if (FlasherEngine.CheckFirmwareVersionMatch(_binaryFile) || _fileProgrammable)
                {
                    BinaryFirmwareVersion = FlasherEngine.GetFirmwareVersionS(_binaryFile);
                }
                else
                {
                    throw new ArgumentException("Invalid binary file");
                }
            }
            else
            {
                throw new ArgumentException("Binary file not loaded");
            }
        }

        private void GetMS4xEcuTypeFirmwareVersion(IProgress<string> status)
        {
            status.Report("Getting MS4x module information...");

            // Compared as a string with the version shown for the loaded file. After Enter that
            // value is empty, so any non-empty module version fails, with both values in the
            // message.
            string firmwareVersion = MS4x.GetECUFirmwareS();

            if (firmwareVersion != BinaryFirmwareVersion)
            {
                throw new ArgumentException(
                    $"Stored file firmware version ({BinaryFirmwareVersion}) does not equal MS4x version ({firmwareVersion})");
            }
        }

        /// <summary>
        /// Needs both a loaded file and FlasherEngine, and throws otherwise. Status may be null
        /// here, because it is only used with ?.
        /// </summary>
        private void PrepareBinaryFile(IProgress<string> status)
        {
            if (_binaryFile != null && FlasherEngine != null)
            {
                status?.Report("Preparing binary file...");

                FlasherEngine.PrepareBinaryStructure(ref _binaryFile, status);
            }
            else
            {
                throw new ArgumentException("Binary file not loaded");
            }
        }

        /// <summary>
        /// Wraps any failure to read the voltage, keeping the original as the inner exception. A
        /// value below 11.50 stops the flash: 11.49 throws, while 11.50 passes and is reported.
        /// </summary>
        private void PerformChecksForFlashing(IProgress<string> status)
        {
            status.Report("Preparing MS4x for flashing...");

            decimal batteryVoltage;

            try
            {
                batteryVoltage = MS4x.GetBatteryVoltage();
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to read voltage", ex);
            }

            if (batteryVoltage < 11.50M)
            {
                throw new Exception("Battery voltage too low: " + batteryVoltage);
            }
            else
            {
                status.Report("Battery voltage OK: " + batteryVoltage);
            }
        }

        private void ClosePort()
        {
            // A null MS4x is skipped, and a failure to close becomes a status line instead of an
            // exception, so the cleanup in FinaliseAfterWork continues.
            try
            {
                MS4x?.Close();
            }
            catch (Exception)
            {
                AppendStatus("Failed to close port");
            }
        }
    }
}
