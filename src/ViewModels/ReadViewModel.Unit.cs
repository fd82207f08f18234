/*
 * The unit-facing part of the Read page. It wires the commands and listens for the flashing
 * service's engine and identification. Full and partial reads both run through the engine and
 * leave their bytes in readResult. Both fields stay null until a RequestFlasherPorts arrives, and
 * again while no unit is identified.
 */
using System;
using System.Threading;
using Avalonia.Input;
using Flasher.Core;
using Flasher.UI.Avalon.Messages;
using Flasher.UI.Avalon.Models;
using Flasher.UI.Avalon.Properties;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class ReadViewModel
    {
        /// <summary>
        /// Replaced on every RequestFlasherPorts; the service clears it on disconnect.
        /// </summary>
        private FlasherEngine? engine;
        private EcuIdentification? identification;
        private int CurrentBaudrate => engine.BaudRate;

        public ReadViewModel()
        {
            Icon = Resources.ReadIcon;
            DisplayName = Resources.Read;

            userControlPointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(OnUserControlPointerPressedCommand);
            abortButtonClickedCommand = ReactiveCommand.Create(OnAbortButtonClickedCommand);
            fullReadButtonClickedCommand = ReactiveCommand.CreateFromTask(OnFullReadButtonClickedCommand);
            partialReadButtonClickedCommand = ReactiveCommand.CreateFromTask(OnPartialReadButtonClickedCommand);
            saveButtonClickedCommand = ReactiveCommand.CreateFromTask(OnSaveButtonClickedCommand);

            MessageBus.Current.Listen<RequestFlasherPorts>().Subscribe(msg => OnRequestFlasherPorts(msg));
            MessageBus.Current.Listen<FlasherMessages.dlgAdaptationResult>().Subscribe(msg => OnDialogResultAdaptationCommand(msg));
        }

        public void Navigate() => Initialize();

        private void OnRequestFlasherPorts(RequestFlasherPorts msg)
        {
            engine = msg.FlashingService.Engine;
            identification = msg.FlashingService.Identification;
        }

        private void DoFullRead(int baudrate, IProgress<string> status, IProgress<int> progress, CancellationToken token)
        {
            // The whole flash, 0x00000 to 0x7FFFF: 512 KB in 4096 blocks.
            readResult = engine.Read(baudrate, 0, FlasherEngine.ImageSize, status, progress, token);
        }

        private void DoPartialRead(int baudrate, IProgress<string> status, IProgress<int> progress, CancellationToken token)
        {
            // Only the calibration section, 0x70000 to 0x7FFFF (64 KB). GetSoftwareVersion
            // recognises a dump of this length as calibration-only and reads its version at offset
            // 0x10.
            readResult = engine.Read(baudrate, FlasherEngine.CalibrationStart, FlasherEngine.ImageSize - FlasherEngine.CalibrationStart, status, progress, token);
        }
    }
}
