/*
 * The unit-facing part of the Write page. It wires the commands and takes the connection and
 * engine from RequestFlasherPorts, and the Settings switches from SettingsMessage. Full and
 * partial writes share WriteFrom. That method runs the safety checks and checksum correction
 * according to the switches, then erases and writes the range through the engine.
 */
using System;
using System.Threading;
using Avalonia.Input;
using Flasher.Core;
using Flasher.UI.Avalon.Messages;
using Flasher.UI.Avalon.Models;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class WriteViewModel
    {
        /// <summary>
        /// Both fields are replaced on every RequestFlasherPorts and are null while no unit is
        /// identified.
        /// </summary>
        private EcuConnection _ms4x;
        private FlasherEngine _flasherEngine;

        public WriteViewModel()
        {
            _icon = "/Resources/icons8-upload-30.png";
            _displayName = "Write";

            _userControlPointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(PointerPressed);
            _openButtonClickedCommand = ReactiveCommand.CreateFromTask(OpenButtonClickedAsync);
            _abortButtonClickedCommand = ReactiveCommand.Create(CancelButtonClicked);
            _fullWriteButtonClickedCommand = ReactiveCommand.CreateFromTask(FullWriteButtonClickedAsync);
            _partialWriteButtonClickedCommand = ReactiveCommand.CreateFromTask(PartialWriteButtonClickedAsync);

            MessageBus.Current.Listen<RequestFlasherPorts>().Subscribe(OnRequestFlasherPorts);
            MessageBus.Current.Listen<StatusUpdateEventMessage>().Subscribe(OnStatusUpdateReceived);
            MessageBus.Current.Listen<FlasherMessages.SettingsMessage>().Subscribe(OnFileProgrammableChanged);
        }

        private EcuConnection MS4x => _ms4x;

        private FlasherEngine FlasherEngine => _flasherEngine;

        private int CurrentBaudrate => MS4x.BaudRate;

        public void Navigate() => Enter();

        private void OnRequestFlasherPorts(RequestFlasherPorts message)
        {
            _ms4x = message.GetEcu();
            _flasherEngine = message.FlashingService.Engine;
        }

        private void FullWrite(int baudrate, IProgress<string> status, IProgress<int> progress, CancellationToken cancellationToken)
        {
            WriteFrom(0, baudrate, status, progress, cancellationToken);
        }

        private void PartialWrite(int baudrate, IProgress<string> status, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // The property shares its type's name, so C# resolves this to the constant 0x70000.
            // Only the calibration section is erased and written.
            WriteFrom(FlasherEngine.CalibrationStart, baudrate, status, progress, cancellationToken);
        }

        /// <summary>
        /// Writes the image from start to its end. Safety checks off skips the firmware and battery
        /// checks; checksum correction off writes the image as it is.
        /// </summary>
        private void WriteFrom(int start, int baudrate, IProgress<string> status, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // With safety checks on, the unit's type and firmware are fetched and checked before
            // anything is erased.
            if (!_fileProgrammable)
            {
                GetMS4xEcuTypeFirmwareVersion(status);
                PerformChecksForFlashing(status);
            }

            // Correction runs on the whole image, so both sections' sums are stored even when only
            // the calibration is written. The image must be exactly 512 KiB, or the correction
            // throws.
            if (!_checksumCorrectionDisabled)
            {
                PrepareBinaryFile(status);
            }

            // The length is 0x80000 for a full write and 0x10000 for a partial one. Because the
            // bytes are taken at their absolute addresses, the same full image serves both.
            FlasherEngine.Write(baudrate, _binaryFile, start, FlasherEngine.ImageSize - start, status, progress, cancellationToken);
        }
    }
}
