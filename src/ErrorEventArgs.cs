using System;

namespace Fenlerio.Firmware
{
    /// <summary>
    /// Simple class to pass exception information and custom message.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the exception that occurred.
        /// </summary>
        public Exception Exception { get; private set; }
        /// <summary>
        /// Gets or sets the error message that was generated.
        /// </summary>
        public string Message { get; private set;}
        /// <summary>
        /// Both values are stored as given and can only be set here, so a handler sees the same
        /// exception and message that the sender passed in.
        /// </summary>
        public ErrorEventArgs(Exception x, string msg)
        {
            Exception = x;
            Message = msg;
        }
    }
}
