namespace Flasher.UI.Avalon.Enums
{
    /// <summary>
    /// The unit types, named as the unit names itself in its identification.
    /// </summary>
    internal enum EcuType
    {
        MS41,
        MS42,
        MS43
    }
}
