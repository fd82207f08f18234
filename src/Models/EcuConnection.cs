/*
 * Lets callers shut the connection's _port with Close, or release it through IDisposable's
 * Dispose.
 */
using System;

namespace Flasher.UI.Avalon.Models
{
    internal partial class EcuConnection : IDisposable
    {
        public void Dispose()
        {
            _port.Dispose();
        }

        internal void Close()
        {
            _port.Close();
        }
    }
}
