using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Flasher.Core;
using Flasher.UI.Avalon.Extensions;
using Flasher.UI.Avalon.Models;
using Flasher.UI.Avalon.ViewModels;
using ReactiveUI;

namespace Flasher.UI.Avalon.Services
{
    public class FlashingService : IFlashingService
    {
        private static readonly (byte Channel, string Name)[] AdaptationChannels =
        {
            (1, "Idle speed"), (2, "Mixture"), (3, "Knock"), (4, "Throttle")
        };

        private readonly EcuConnection _connection = new EcuConnection();
        private EcuIdentification _identification;
        private FlasherEngine _engine;

        EcuConnection IFlashingService.Connection => _connection;

        EcuIdentification IFlashingService.Identification => _identification;

        FlasherEngine IFlashingService.Engine => _engine;

        /// <summary>
        /// The serial ports, and the port named by FLASHER_PORT, which the system does not list.
        /// </summary>
        public IEnumerable<string> GetPortNames()
        {
            string flasherPort = Environment.GetEnvironmentVariable("FLASHER_PORT");
            return string.IsNullOrEmpty(flasherPort) ? SerialPort.GetPortNames() : SerialPort.GetPortNames().Append(flasherPort);
        }

        public void SelectPort(string portName)
        {
            if (string.IsNullOrEmpty(portName))
            {
                throw new ArgumentException("No port selected");
            }

            _connection.Connect(new ConnectionConfig(portName));
        }

        /// <summary>
        /// Closes the connection; the unit is gone until it is identified again.
        /// </summary>
        public void OnReadECU()
        {
            _identification = null;
            _engine = null;
            _connection.Disconnect();
        }

        /// <summary>
        /// Identifies the unit, announces its adaptation channels and returns its identification
        /// as one line.
        /// </summary>
        public string OnReadECUInfo()
        {
            _identification = null;
            _engine = null;
            _connection.Identify();
            _identification = new EcuIdentification(_connection);
            _engine = new FlasherEngine(_connection, _identification);
            foreach ((byte channel, string name) in AdaptationChannels)
            {
                MessageBus.Current.SendOnUiThread(new FlasherMessages.dlgAdaptationChannel(channel, name));
            }

            return _identification.ToString();
        }
    }
}
