/*
 * Shared base for view models that run background jobs from a desktop Avalonia window. It tracks
 * whether the view accepts input and keeps a multi-line status text. It also holds the current
 * job's task and a cancellation source, which BeginWork creates for each job and CancelWork
 * triggers. WorkStarted and WorkFinished toggle the enabled flag and broadcast it on the
 * MessageBus. OpenFile and SaveFile show file dialogs owned by the main window and read or write
 * whole binary files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
        private CancellationTokenSource _workCancellationTokenSource;
        private bool _isViewEnabled;
        private string _statusText;
        private Task _workTask;

        public ViewModelBase()
        {
            IsViewEnabled = true;
            StatusText = string.Empty;
            WorkTask = null;
        }

        protected bool IsViewEnabled
        {
            get => _isViewEnabled;
            set => this.RaiseAndSetIfChanged(ref _isViewEnabled, value);
        }

        protected string StatusText
        {
            get => _statusText;
            set => this.RaiseAndSetIfChanged(ref _statusText, value);
        }

        private protected Task WorkTask
        {
            get => _workTask;
            set => _workTask = value;
        }

        /// <summary>
        /// Only the Running status counts as ongoing work. A null task (null?.Status is null, which
        /// is not Running) and a completed, faulted, cancelled or not yet started task all report
        /// true.
        /// </summary>
        private protected bool IsNoWorkOngoing => WorkTask?.Status != TaskStatus.Running;

        private protected void ClearStatus()
        {
            StatusText = string.Empty;
        }

        private protected void AppendStatus(string message)
        {
            // Puts a newline between messages but none before the first. Empty text plus "A" gives
            // "A", and then appending "B" gives "A", a newline and "B". This relies on StatusText
            // not being null, which the constructor and ClearStatus keep.
            StatusText += (StatusText.Length == 0 ? "" : Environment.NewLine) + message;
        }

        private protected CancellationToken BeginWork()
        {
            // Each call replaces the source, so a later CancelWork reaches only the token from the
            // latest call. Tokens from earlier calls no longer react.
            _workCancellationTokenSource = new CancellationTokenSource();

            return _workCancellationTokenSource.Token;
        }

        private protected void MayClearCancellationTokenSource()
        {
            // Drops the current source, so a cancel before the next BeginWork reaches no job.
            _workCancellationTokenSource = null;
        }

        private protected void CancelWork()
        {
            // Does nothing when no source exists, for example before the first BeginWork or after
            // MayClearCancellationTokenSource.
            _workCancellationTokenSource?.Cancel();
        }

        private protected void WorkFinished()
        {
            // Sets the flag before broadcasting, so the message carries the re-enabled state. The
            // write handlers call this from finally blocks, so the view returns even after a
            // failed job.
            IsViewEnabled = true;
            OnIsViewEnabledChanged();
        }

        private protected void WorkStarted()
        {
            IsViewEnabled = false;
            OnIsViewEnabledChanged();
        }

        /// <summary>
        /// Shows an open dialog on the main window, then reads the first chosen file fully into
        /// memory. Returns null when the dialog is cancelled. Read errors and cancellation
        /// propagate as exceptions. The token affects only the read, not the dialog.
        /// </summary>
        private protected async Task<OpenFileResult> OpenFile(CancellationToken cancellationToken = default)
        {
            OpenFileResult result = null;

            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Open binary file",
                Filters = new List<FileDialogFilter>
                {
                    new FileDialogFilter {Name = "App binary files (*.bin)", Extensions = new List<string> {"bin"}},
                    new FileDialogFilter {Name = "All files (*.*)", Extensions = new List<string> {"*"}}
                }
            };
            string[] files = await dialog.ShowAsync(GetMainWindow());

            // A cancelled dialog returns null or no file, and then the method returns null instead
            // of throwing.
            if (files != null && files.FirstOrDefault() != null)
            {
                string filePath = files.First();
                byte[] binaryFile = await File.ReadAllBytesAsync(filePath, cancellationToken);

                if (binaryFile != null)
                {
                    result = new OpenFileResult(filePath, binaryFile);
                }
            }

            return result;
        }

        /// <summary>
        /// Shows a save dialog prefilled with filename and writes all bytes to the returned path,
        /// replacing any existing file. It reports before and after writing. A cancelled dialog
        /// gives null or blank text, and then nothing is written or reported.
        /// </summary>
        private protected async Task SaveFile(
            IProgress<string> progress, string filename, byte[] file, CancellationToken cancellationToken = default)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Save binary file",
                Filters = new List<FileDialogFilter>
                {
                    new FileDialogFilter {Name = "App binary files (*.bin)", Extensions = new List<string> {"bin"}},
                    new FileDialogFilter {Name = "All files (*.*)", Extensions = new List<string> {"*"}}
                },
                InitialFileName = filename
            };
            string returnValue = await dialog.ShowAsync(GetMainWindow());

            if (!string.IsNullOrWhiteSpace(returnValue))
            {
                progress.Report("Saving file " + returnValue);
                await File.WriteAllBytesAsync(returnValue, file, cancellationToken);
                progress.Report("Save complete");
            }
        }

        private protected void OnIsViewEnabledChanged()
        {
            // Posts the current enabled state to MessageBus.Current subscribers. Back navigation
            // is always reported as not allowed.
            MessageBus.Current.SendMessage(new RaiseIsViewEnabledChangedEventMessage
            {
                IsViewEnabled = IsViewEnabled,
                CanNavigateBack = false
            });
        }

        private protected Window GetMainWindow()
        {
            // File dialogs need an owner window, which only the classic desktop lifetime provides.
            // Any other lifetime throws ArgumentException, which OpenFile and SaveFile pass on to
            // their callers.
            if (Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                return desktop.MainWindow;
            }
            else
            {
                throw new ArgumentException("Application being run is not desktop variant.");
            }
        }
    }
}
