/*
 * Builds an identification record from an EcuConnection by reading its seven identification
 * properties once, in the constructor. The constructor does not store the connection itself.
 */
namespace Flasher.UI.Avalon.Models
{
    internal partial class EcuIdentification
    {
        internal EcuIdentification(EcuConnection connection)
        {
            EcuType = connection.EcuType;
            HardwareNumber = connection.HardwareNumber;
            SoftwareNumber = connection.SoftwareNumber;
            FirmwareVersion = connection.FirmwareVersion;
            SerialNumber = connection.SerialNumber;
            ProgrammingDate = connection.ProgrammingDate;
            VehicleIdentificationNumber = connection.VehicleIdentificationNumber;
        }
    }
}
