using System;

namespace Peldenor.Core.ComponentModel
{
    /// <summary>
    /// An error that its source could not handle; a handler sets Handled once it has dealt with it.
    /// </summary>
    public class UnhandledErrorEventArgs : EventArgs
    {
        public Exception Error { get; private set; }
        public bool Handled { get; set; }

        public UnhandledErrorEventArgs(Exception error)
        {
            Error = error;
        }
    }
}
