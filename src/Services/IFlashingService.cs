using System.Collections.Generic;
using Flasher.Core;
using Flasher.UI.Avalon.Models;

namespace Flasher.UI.Avalon.Services
{
    /// <summary>
    /// The unit behind the chosen serial port.
    /// </summary>
    public interface IFlashingService
    {
        internal EcuConnection Connection { get; }

        /// <summary>
        /// The identified unit, null until the unit is identified and after the port is closed.
        /// </summary>
        internal EcuIdentification Identification { get; }

        internal FlasherEngine Engine { get; }

        IEnumerable<string> GetPortNames();

        void SelectPort(string portName);

        void OnReadECU();

        string OnReadECUInfo();
    }
}
