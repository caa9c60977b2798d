using System;

namespace Fenlerio.Firmware.IO
{
    /// <summary>
    /// A present USB device: its interface path and the vendor ID, product ID and serial taken
    /// from that path.
    /// </summary>
    public class WinUsbDeviceInfo
    {
        public WinUsbDeviceInfo(string path, UInt16 vid, UInt16 pid, string serial)
        {
            DevicePath  = path;
            idVendor    = vid;
            idProduct   = pid;
            Serial      = serial;
        }

        public UInt16    idVendor { get; private set; }
        public UInt16    idProduct { get; private set; }
        public string    Serial { get; private set; }
        public string    DevicePath { get; private set; }
    }
}
