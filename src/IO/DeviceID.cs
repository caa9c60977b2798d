/*
 * Holds a 16-bit vendor ID and product ID pair, fixed at construction because both setters are
 * private.
 */
using System;

namespace Fenlerio.Firmware.IO
{
    public class DeviceID
    {
        public DeviceID(UInt16 vid, UInt16 pid)
        {
            idVendor    = vid;
            idProduct   = pid;
        }

        public UInt16    idVendor { get; private set; }
        public UInt16    idProduct { get; private set; }
    }
}
