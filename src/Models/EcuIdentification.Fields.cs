/*
 * Holds the identified unit's read-only identification fields and turns them into the one line
 * that the flashing service returns after identifying.
 */
using Flasher.UI.Avalon.Enums;

namespace Flasher.UI.Avalon.Models
{
    internal partial class EcuIdentification
    {
        internal EcuType EcuType { get; }

        internal string HardwareNumber { get; }

        internal string SoftwareNumber { get; }

        internal string FirmwareVersion { get; }

        internal string SerialNumber { get; }

        internal string ProgrammingDate { get; }

        internal string VehicleIdentificationNumber { get; }

        /// <summary>
        /// The enum member's name, for example MS43.
        /// </summary>
        internal string GetName() => EcuType.ToString();

        public override string ToString() =>
            $"{GetName()}  HW {HardwareNumber}  SW {SoftwareNumber}  FW {FirmwareVersion}  SN {SerialNumber}  Date {ProgrammingDate}  VIN {VehicleIdentificationNumber}";
    }
}
