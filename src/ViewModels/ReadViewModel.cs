/*
 * Drives a full or partial read of the connected unit's memory and lets the user save the result.
 * Each read command checks IsReadAllowed, resets the view, creates Progress reporters, starts the
 * read on a worker via Task.Run with the token from BeginWork, and awaits it. Only a read that
 * finishes without throwing shows the save button. On every path the port is closed, WorkFinished
 * runs and the cancel button is hidden. Saving names the file from identification, the engine's
 * software version of the data and the data size, then writes readResult through SaveFile.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using Flasher.UI.Avalon.Properties;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class ReadViewModel : ViewModelBase, INavigationViewModel
    {
        /// <summary>
        /// Bytes of the last read; null means there is nothing to save, which keeps IsSaveAllowed
        /// false.
        /// </summary>
        private byte[]? readResult;
        private string? filename;
        private int readProgress;
        private bool isCancelVisible;
        private bool isSaveVisible;
        private string? icon;
        private string? displayName;
        /// <summary>
        /// Icon and DisplayName raise no change notification, unlike the visibility and progress
        /// properties below.
        /// </summary>
        public string? Icon { get => icon; set => icon = value; }
        public string? DisplayName { get => displayName; set => displayName = value; }
        public bool IsCancelVisible { get => isCancelVisible; set => this.RaiseAndSetIfChanged(ref isCancelVisible, value); }
        public bool IsSaveVisible { get => isSaveVisible; set => this.RaiseAndSetIfChanged(ref isSaveVisible, value); }
        public int ReadProgress { get => this.readProgress; set => this.RaiseAndSetIfChanged(ref readProgress, value); }
        private readonly ReactiveCommand<PointerPressedEventArgs, Unit> userControlPointerPressedCommand;
        public ReactiveCommand<PointerPressedEventArgs, Unit> UserControlPointerPressedCommand { get => userControlPointerPressedCommand; }

        private readonly ReactiveCommand<Unit, Unit> abortButtonClickedCommand;
        public ReactiveCommand<Unit, Unit> AbortButtonClickedCommand { get => abortButtonClickedCommand; }

        private readonly ReactiveCommand<Unit, Unit> fullReadButtonClickedCommand;
        public ReactiveCommand<Unit, Unit> FullReadButtonClickedCommand { get => fullReadButtonClickedCommand; }

        private readonly ReactiveCommand<Unit, Unit> partialReadButtonClickedCommand;
        public ReactiveCommand<Unit, Unit> PartialReadButtonClickedCommand { get => partialReadButtonClickedCommand; }

        private readonly ReactiveCommand<Unit, Unit> saveButtonClickedCommand;
        public ReactiveCommand<Unit, Unit> SaveButtonClickedCommand { get => saveButtonClickedCommand; }

        /// <summary>
        /// Returns the view to idle: zero progress, both buttons hidden, read data cleared and
        /// WorkFinished called; the read commands also use it as their error reset.
        /// </summary>
        public void Initialize()
        {
            ReadProgress = 0;
            IsSaveVisible = false;
            IsCancelVisible = false;

            ResetReadData();
            WorkFinished();
        }

        #region CommandProcessing

        private void OnUserControlPointerPressedCommand(PointerPressedEventArgs obj)
        {
            OnIsViewEnabledChanged();
        }

        private void OnAbortButtonClickedCommand()
        {
            CancelWork();
        }

        private async Task OnFullReadButtonClickedCommand()
        {
            if (!IsReadAllowed)
            {
                return;
            }

            try
            {
                MayClearCancellationTokenSource();
                // Initialize runs before BeginWork, so its WorkFinished call comes ahead of
                // starting the new work, and any earlier result is cleared first.
                Initialize();

                // Progress captures the current synchronization context when it is constructed, so
                // building the reporters here, before Task.Run, makes their callbacks run on this
                // command's context rather than on the worker thread.
                IProgress<string> statusMessage = new Progress<string>(OnReadStatusMessage);
                IProgress<int> progressIndicator = new Progress<int>(OnReadProgressIndicator);

                var cancellationToken = BeginWork();
                IsCancelVisible = true;

                // If the token is cancelled before the task starts, the await throws and control
                // lands in the catch, just as for a failed read.
                await (WorkTask = Task.Run(() => DoFullRead(CurrentBaudrate, statusMessage, progressIndicator, cancellationToken), cancellationToken));

                // Reached only when the read completed without throwing.
                IsSaveVisible = true;
            }
            catch (Exception readException)
            {
                // Clears readResult and hides save, so data from a failed or cancelled read cannot
                // be saved.
                Initialize();
                AppendStatus(Resources.CouldNotRead + readException.Message);
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the port is closed and the
                // busy state released on every path.
                ClosePort();
                WorkFinished();
                IsCancelVisible = false;
            }
        }

        /// <summary>
        /// Same sequence as the full read, but with DoPartialRead and its own progress callbacks.
        /// </summary>
        private async Task OnPartialReadButtonClickedCommand()
        {
            if (!IsReadAllowed)
            {
                return;
            }

            try
            {
                MayClearCancellationTokenSource();
                Initialize();

                IProgress<string> statusMessage = new Progress<string>(OnPartialReadStatusMessage);
                IProgress<int> progressIndicator = new Progress<int>(OnPartialReadProgressIndicator);

                var cancellationToken = BeginWork();
                IsCancelVisible = true;

                await (WorkTask = Task.Run(() => DoPartialRead(CurrentBaudrate, statusMessage, progressIndicator, cancellationToken), cancellationToken));

                IsSaveVisible = true;
            }
            catch (Exception readException)
            {
                Initialize();
                AppendStatus(Resources.CouldNotRead + readException.Message);
            }
            finally
            {
                ClosePort();
                WorkFinished();
                IsCancelVisible = false;
            }
        }

        private async Task OnSaveButtonClickedCommand()
        {
            if (!IsSaveAllowed)
            {
                return;
            }

            try
            {
                MayClearCancellationTokenSource();
                IProgress<string> statusMessage = new Progress<string>(OnSaveStatusMessage);
                // The save gets a default token, so it is not tied to the token BeginWork hands to
                // reads.
                WorkTask = WriteReadDataToFileAsync(statusMessage);
                await WorkTask;
            }
            catch (Exception saveException)
            {
                AppendStatus(Resources.CouldNotRead + saveException.Message);
            }
            finally
            {
                WorkFinished();
            }
        }

        private void OnDialogResultAdaptationCommand(FlasherMessages.dlgAdaptationResult msg)
        {
            AppendStatus(msg.Result());
        }

        #endregion CommandProcessing

        #region AllowedChecks

        private bool IsReadAllowed
        {
            get
            {
                // Both identification and engine are needed: the read runs against engine, and
                // identification names the saved file.
                return IsViewEnabled && identification != null && engine != null && IsNoWorkOngoing;
            }
        }

        /// <summary>
        /// Needs a result from an earlier read; ResetReadData sets it back to null.
        /// </summary>
        private bool IsSaveAllowed
        {
            get
            {
                return IsViewEnabled && readResult != null && IsNoWorkOngoing;
            }
        }

        #endregion AllowedChecks

        #region Threadsafe Commands

        private async Task WriteReadDataToFileAsync(IProgress<string> statusMessage)
        {
            string softwareVersion = engine.GetSoftwareVersion(readResult);
            // Integer division truncates: 524288 bytes gives 512, 1500 bytes gives 1.
            string sizeInKiloBytes = string.Format(Resources.SizeInKiloBytes, readResult.Length / 1024);

            // The name is the identification name, software version and size, each followed by the
            // separator. readResult is non-null here because IsSaveAllowed was checked before this
            // call.
            await SaveFile(statusMessage, identification.GetName() + Resources.FileNameSeparator + softwareVersion + Resources.FileNameSeparator + sizeInKiloBytes + Resources.FileNameSeparator, readResult, default(CancellationToken));
        }

        #endregion Threadsafe Commands

        /// <summary>
        /// Failures to close are reported and swallowed so they do not hide the read outcome.
        /// </summary>
        private void ClosePort()
        {
            try
            {
                engine?.CloseComPort();
            }
            catch (Exception closeException)
            {
                AppendStatus(Resources.CouldNotClose + closeException.Message);
            }
        }

        #region Threadsafe Logic

        /// <summary>
        /// Dropping readResult keeps IsSaveAllowed false until another read succeeds.
        /// </summary>
        private void ResetReadData()
        {
            readResult = null;
            filename = string.Empty;
        }

        #endregion Threadsafe Logic

        #region Threadsafe Callbacks

        /// <summary>
        /// Each callback runs through the Progress instance that wraps it, on the context captured
        /// when that instance was made.
        /// </summary>
        private void OnReadStatusMessage(string message)
        {
            AppendStatus(message);
        }

        private void OnReadProgressIndicator(int progress)
        {
            ReadProgress = progress;
        }

        private void OnPartialReadStatusMessage(string message)
        {
            AppendStatus(message);
        }

        private void OnPartialReadProgressIndicator(int progress)
        {
            ReadProgress = progress;
        }

        private void OnSaveStatusMessage(string message)
        {
            AppendStatus(message);
        }

        #endregion Threadsafe Callbacks
    }
}
