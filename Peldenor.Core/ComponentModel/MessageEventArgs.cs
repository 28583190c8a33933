using System;

namespace Peldenor.Core.ComponentModel
{
    /// <summary>
    /// A message for the user; the view that shows it reports the answer through Result.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public string Message { get; private set; }
        public string Caption { get; private set; }
        public MessageType Severity { get; private set; }
        public bool? Result { get; set; }

        public MessageEventArgs(string message, string caption, MessageType severity)
        {
            Message = message;
            Caption = caption;
            Severity = severity;
        }
    }
}
