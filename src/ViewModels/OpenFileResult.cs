/*
 * Carries the result of a successful file pick: the chosen path and the file's whole contents as
 * bytes. ViewModelBase.OpenFile creates it, and returns null instead of an instance when no file
 * was chosen.
 */
namespace Flasher.UI.Avalon.ViewModels
{
    public class OpenFileResult
    {
        private string _filename;
        private byte[] _fileAsBytes;

        internal OpenFileResult(string filename, byte[] fileAsBytes)
        {
            Filename = filename;
            FileAsBytes = fileAsBytes;
        }

        public string Filename
        {
            get => _filename;
            set => _filename = value;
        }

        public byte[] FileAsBytes
        {
            get => _fileAsBytes;
            set => _fileAsBytes = value;
        }
    }
}
