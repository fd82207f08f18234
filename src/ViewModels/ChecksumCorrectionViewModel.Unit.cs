/*
 * Sets up the checksum page's icon, title, first display and commands. It then listens on the
 * message bus for splash text, which it appends to the page's output. It also takes the service's
 * engine, which is null while no unit is identified.
 */
using System;
using Avalonia.Input;
using Flasher.Core;
using Flasher.UI.Avalon.Messages;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class ChecksumCorrectionViewModel
    {
        private FlasherEngine _ecu;

        public ChecksumCorrectionViewModel()
        {
            _icon = "/Resources/icons8-checksum-30.png";
            _displayName = "Checksum correction";

            Update();

            _userControlPointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(UserControlPointerPressed);
            _openButtonClickedCommand = ReactiveCommand.CreateFromTask(OpenButtonClickedAsync);
            _saveButtonClickedCommand = ReactiveCommand.CreateFromTask(SaveButtonClickedAsync);

            MessageBus.Current.Listen<SetProgramSplash>().Subscribe(message => OnSetProgramSplash(message));
            // Each RequestFlasherPorts replaces the engine. After a disconnect the service's
            // engine is null, so this field becomes null too.
            MessageBus.Current.Listen<RequestFlasherPorts>().Subscribe(message => _ecu = message.FlashingService.Engine);
        }

        public void Navigate() => Update();

        private void SetSplash(string splash) => AppendStatus(splash);
    }
}
