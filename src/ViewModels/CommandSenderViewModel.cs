/*
 * Sends one raw frame to the connected _ecu and shows the reply as hex. The _ecu and IsViewEnabled
 * come from RequestFlasherPorts messages on the ReactiveUI message bus, so sending stays disabled
 * until a message carries a non-null _ecu. A click clears the status and runs SendDs2Command on a
 * pool thread, and that method turns parse, send and receive failures into status lines.
 */
using Flasher.Core;
using Flasher.UI.Avalon.Messages;
using Avalonia.Input;
using System;
using System.Linq;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using System.Threading.Tasks;
using System.Reactive;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class CommandSenderViewModel : ViewModelBase, INavigationViewModel
    {
        private string _ds2Destination;
        private string _ds2Command;
        private string _icon;
        private string _displayName;

        public CommandSenderViewModel()
        {
            _icon = "/Resources/icons8-module-30.png";
            _displayName = "Command Sender";

            Update();

            // _ecu starts null, so IsSendingCommandAllowed refuses to send until a
            // RequestFlasherPorts message supplies one.
            _ecu = null;

            Ds2Destination = "00";
            Ds2Command = string.Empty;

            _userControlPointerPressedCommand = ReactiveCommand.Create<PointerPressedEventArgs>(UserControlPointerPressed);

            // The command can only execute while IsViewEnabled is true; the method also checks
            // _ecu and ongoing work itself.
            _sendCommandButtonClickedCommand = ReactiveCommand.CreateFromTask(SendCommandButtonClickedAsync, this.WhenAnyValue(x => x.IsViewEnabled));

            MessageBus.Current.Listen<SetProgramSplash>().Subscribe(message => OnSetProgramSplash(message));
            MessageBus.Current.Listen<RequestFlasherPorts>().Subscribe(message => OnRequestFlasherPorts(message));
        }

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

        public string Ds2Destination
        {
            get => _ds2Destination;
            set => this.RaiseAndSetIfChanged(ref _ds2Destination, value);
        }

        public string Ds2Command
        {
            get => _ds2Command;
            set => this.RaiseAndSetIfChanged(ref _ds2Command, value);
        }

        private readonly ReactiveCommand<PointerPressedEventArgs, Unit> _userControlPointerPressedCommand;
        public ReactiveCommand<PointerPressedEventArgs, Unit> UserControlPointerPressedCommand => _userControlPointerPressedCommand;

        private readonly ReactiveCommand<Unit, Unit> _sendCommandButtonClickedCommand;
        public ReactiveCommand<Unit, Unit> SendCommandButtonClickedCommand => _sendCommandButtonClickedCommand;

        public void Update()
        {
            base.ClearStatus();
        }

        private void UserControlPointerPressed(PointerPressedEventArgs e) => OnIsViewEnabledChanged();

        private async Task SendCommandButtonClickedAsync()
        {
            if (!IsSendingCommandAllowed)
            {
                return;
            }

            try
            {
                WorkStarted();

                Update();

                var workProgress = new Progress<string>(WorkOutput);

                // Task.Run keeps the send and the receive off the UI thread; the Progress created
                // above captured the UI context, so reports come back to it.
                WorkTask = Task.Run(() =>
                {
                    SendDs2Command(workProgress, Ds2Destination, Ds2Command);
                });

                await WorkTask;
            }
            catch (Exception ex)
            {
                // Errors that escape the worker clear the status before the error line is added.
                Update();
                WorkOutput("[Error]: " + ex.Message);
            }
            finally
            {
                WorkFinished();
            }
        }

        private void OnSetProgramSplash(SetProgramSplash message) => SetSplash(message.GetSplash());

        private void OnRequestFlasherPorts(RequestFlasherPorts message)
        {
            // Each message replaces _ecu, and the view is enabled exactly when that message
            // carries a non-null one.
            IsViewEnabled = message.GetEcu() != null;
            _ecu = message.GetEcu();
        }

        private bool IsSendingCommandAllowed =>
            _ecu != null && IsNoWorkOngoing;

        /// <summary>
        /// Parses both hex strings, sends the frame, then reads the reply using the same
        /// destination bytes. A parse or send failure reports its own error and returns before any
        /// read is tried.
        /// </summary>
        private void SendDs2Command(IProgress<string> workProgress, string ds2DestinationRaw, string ds2CommandRaw)
        {
            byte[] request;

            try
            {
                if (!String.IsNullOrWhiteSpace(ds2DestinationRaw))
                {
                    // Spaces are removed first, so "12 34" and "1234" both give {0x12, 0x34}; the
                    // default "00" gives {0x00}.
                    request = ToByteArray(ds2DestinationRaw.Replace(" ", string.Empty));
                }
                else
                {
                    workProgress.Report("[Error]: Invalid input 'blank'");
                    return;
                }

                try
                {
                    // ClearBuffer runs before the command text is parsed, so it takes effect even
                    // when the command then fails to parse.
                    _ecu.ClearBuffer();

                    var ds2Command = ds2CommandRaw.Replace(" ", string.Empty);
                    // An empty command parses to an empty array and is still sent; a null one
                    // throws and reaches the general catch below.
                    var ds2CommandHexInString = ToByteArray(ds2Command);
                    _ecu.SendFrame(request, ds2CommandHexInString);
                }
                catch (FormatException)
                {
                    workProgress.Report("[Error]: Invalid input 'incompatible bytes to string'");
                    return;
                }
                catch (ArgumentOutOfRangeException)
                {
                    workProgress.Report("[Error]: Invalid input 'out of range'");
                    return;
                }
                catch (Exception ex)
                {
                    workProgress.Report("[Error]: " + ex.Message);
                    return;
                }
            }
            catch (FormatException)
            {
                workProgress.Report("[Error]: Invalid input 'address'");
                return;
            }
            catch (ArgumentOutOfRangeException)
            {
                workProgress.Report("[Error]: Invalid input 'address is out of range'");
                return;
            }
            catch (Exception ex)
            {
                workProgress.Report("[Error]: " + ex.Message);
                return;
            }

            try
            {
                // Any failure while reading the reply is reported only as a generic command error,
                // without its message.
                byte[] response = _ecu.ReceiveFrame(request);
                workProgress.Report("[Sent] :  " + ds2CommandRaw + " : " + ds2DestinationRaw + " : [Read]");
                workProgress.Report(">>> Response");
                // BitConverter gives "12-34-AB", which is shown as "12 34 AB".
                workProgress.Report(BitConverter.ToString(response).Replace("-", " "));
            }
            catch (Exception)
            {
                workProgress.Report("[Error]: Command");
            }
        }

        /// <summary>
        /// Reads the string two characters at a time as base-16 bytes: "0A1F" gives {0x0A, 0x1F}.
        /// An odd length throws ArgumentOutOfRangeException at the last Substring, and a non-hex
        /// character throws FormatException; SendDs2Command maps both to messages.
        /// </summary>
        private static byte[] ToByteArray(String str)
        {
            return Enumerable.Range(0, str.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(str.Substring(x, 2), 16))
                             .ToArray();
        }

        private void WorkOutput(string output) => AppendStatus(output);
    }
}
