/*
 * The unit-facing part of the Reset adaptations page. It takes the connection and unit type from
 * RequestFlasherPorts and builds the channel list from the channel messages. It then resets the
 * chosen channels one by one and sends one result per channel to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Flasher.UI.Avalon.Enums;
using Flasher.UI.Avalon.Extensions;
using Flasher.UI.Avalon.Messages;
using Flasher.UI.Avalon.Models;
using ReactiveUI;

namespace Flasher.UI.Avalon.ViewModels
{
    public partial class ResetAdaptationViewModel
    {
        /// <summary>
        /// Null while no unit is identified, because GetEcu returns null when there is no
        /// identification.
        /// </summary>
        private EcuConnection? ecu;
        private EcuType? ecuType;
        private EcuType? ECUType { get => ecuType; set => ecuType = value; }

        public void Navigate() => Initialize();

        private void OnRequestFlasherPorts(RequestFlasherPorts msg)
        {
            ecu = msg.GetEcu();
            // Becomes null when the service has no identification.
            ECUType = msg.FlashingService.Identification?.EcuType;
        }

        private void OnDialogChannelAdaptationCommand(FlasherMessages.dlgAdaptationChannel msg)
        {
            // Each identification announces all four channels again. Matching on the channel
            // number keeps one row per channel across re-identifications.
            if (!Adaptations.Any(adaptation => adaptation.Channel == msg.Channel))
            {
                Adaptations.Add(new EcuAdaptationViewModel(msg.Channel, msg.Name));
            }
        }

        /// <summary>
        /// Resets each selected channel on the unit and sends its result, the unit's refusal
        /// included.
        /// </summary>
        private void DoResetAdaptations(IProgress<string> status, IEnumerable<EcuAdaptationViewModel> selected, CancellationToken token)
        {
            foreach (var adaptation in selected)
            {
                // Checked outside the try, so a cancel ends the loop. Channels already reset stay
                // reset.
                token.ThrowIfCancellationRequested();
                string result;
                try
                {
                    ecu.ResetAdaptation(adaptation.Channel);
                    result = adaptation.Name + ": reset";
                }
                catch (Exception ex)
                {
                    // A refusal or I/O failure becomes this channel's result text, and the loop
                    // goes on to the next channel.
                    result = adaptation.Name + ": " + ex.Message;
                }

                // Scheduled on the UI thread, so subscribers that update the page get the result
                // there, whatever thread runs the loop.
                MessageBus.Current.SendOnUiThread(new FlasherMessages.dlgAdaptationResult(result));
            }
        }
    }
}
