using System;
using System.Text;

namespace Fenlerio.Firmware.IO
{
    /// <summary>
    /// Command text as the ASCII bytes that viWrite sends to the instrument.
    /// </summary>
    public class VisaString
    {
        public VisaString(string text)
        {
            Bytes = Encoding.ASCII.GetBytes(text);
        }

        public byte[]       Bytes { get; private set; }
    }
}
