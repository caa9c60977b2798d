using System;

namespace Fenlerio.Firmware.IO
{
    /// <summary>
    /// A VISA call that returned a failing status.
    /// </summary>
    public class VisaException : Exception
    {
        public VisaException(ViStatus status)
            :   this(status, "VISA call failed")
        {
        }

        public VisaException(ViStatus status, string message)
            :   base(string.Format("{0} ({1})", message, status))
        {
            Status = status;
        }

        public ViStatus     Status { get; private set; }
    }
}
