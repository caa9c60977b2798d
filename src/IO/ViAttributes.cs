namespace Fenlerio.Firmware.IO
{
    /// <summary>
    /// VISA attribute identifiers read through viGetAttribute.
    /// </summary>
    public enum ViAttributes : uint
    {
        /// <summary>
        /// Interface type of the resource (16-bit; 7 is USB).
        /// </summary>
        VI_ATTR_INTF_TYPE = 0x3FFF0171,

        /// <summary>
        /// Manufacturer (USB vendor) identification number of the device (16-bit).
        /// </summary>
        VI_ATTR_MANF_ID = 0x3FFF00D9,

        /// <summary>
        /// Model (USB product) code of the device (16-bit).
        /// </summary>
        VI_ATTR_MODEL_CODE = 0x3FFF00DF,
    }
}
