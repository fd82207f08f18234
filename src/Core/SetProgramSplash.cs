namespace Flasher.Core
{
    /// <summary>
    /// A splash text for the pages to show in their output.
    /// </summary>
    internal class SetProgramSplash
    {
        private readonly string _splash;

        internal SetProgramSplash(string splash) => _splash = splash;

        internal string GetSplash() => _splash;
    }
}
