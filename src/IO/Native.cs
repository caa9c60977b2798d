using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Fenlerio.Firmware.IO
{
    /// <summary>
    /// P/Invoke layer over the VISA C library. The name "visa32" resolves to visa32.dll on Windows
    /// and to libvisa32.so under Mono on Linux.
    /// </summary>
    internal static class Native
    {
        const string VISA_LIBRARY = "visa32";

        #region Library loading

        public static bool IsLibraryLoaded { get; private set; }

        /// <summary>
        /// The runtime binds the library on its first call, so a harmless call (closing the null
        /// object) tells whether the library and its entry points can be found.
        /// </summary>
        public static bool LoadVisa()
        {
            try
            {
                viClose(0);
                IsLibraryLoaded = true;
            }
            catch (DllNotFoundException)
            {
                IsLibraryLoaded = false;
            }
            catch (EntryPointNotFoundException)
            {
                IsLibraryLoaded = false;
            }

            return (IsLibraryLoaded);
        }

        /// <summary>
        /// The runtime keeps a P/Invoke library mapped for the life of the process, so unloading
        /// only marks it unusable. Returns whether it was loaded.
        /// </summary>
        public static bool UnloadVisa()
        {
            bool retVal = IsLibraryLoaded;

            IsLibraryLoaded = false;

            return (retVal);
        }

        #endregion
        #region VISA calls

        [DllImport(VISA_LIBRARY)]
        public static extern ViStatus viOpenDefaultRM(out UInt32 sesn);

        [DllImport(VISA_LIBRARY, CharSet = CharSet.Ansi)]
        public static extern ViStatus viFindRsrc(UInt32 sesn, string expr, out UInt32 findList, out UInt32 retCnt, StringBuilder desc);

        [DllImport(VISA_LIBRARY, CharSet = CharSet.Ansi)]
        public static extern ViStatus viFindNext(UInt32 findList, StringBuilder desc);

        [DllImport(VISA_LIBRARY, CharSet = CharSet.Ansi)]
        public static extern ViStatus viOpen(UInt32 sesn, string name, UInt32 mode, UInt32 timeout, out UInt32 vi);

        [DllImport(VISA_LIBRARY)]
        public static extern ViStatus viClose(UInt32 vi);

        [DllImport(VISA_LIBRARY)]
        public static extern ViStatus viClear(UInt32 vi);

        [DllImport(VISA_LIBRARY)]
        public static extern ViStatus viReadSTB(UInt32 vi, out UInt16 status);

        [DllImport(VISA_LIBRARY)]
        public static extern ViStatus viGetAttribute(UInt32 vi, ViAttributes attribute, out UInt16 attrState);

        [DllImport(VISA_LIBRARY)]
        static extern ViStatus viRead(UInt32 vi, [Out] byte[] buf, UInt32 count, out UInt32 retCount);

        /// <summary>
        /// VISA does not end the data with a NUL, so it is read as bytes and only the retCount
        /// bytes received are appended to the buffer.
        /// </summary>
        public static ViStatus viRead(UInt32 vi, StringBuilder buf, UInt32 count, out UInt32 retCount)
        {
            byte[] data = new byte[count];
            ViStatus retVal = viRead(vi, data, count, out retCount);

            buf.Append(Encoding.ASCII.GetString(data, 0, (int)retCount));

            return (retVal);
        }

        [DllImport(VISA_LIBRARY)]
        static extern ViStatus viWrite(UInt32 vi, byte[] buf, UInt32 count, out UInt32 retCount);

        public static ViStatus viWrite(UInt32 vi, VisaString buf, out UInt32 retCount)
        {
            return (viWrite(vi, buf.Bytes, (UInt32)buf.Bytes.Length, out retCount));
        }

        #endregion
    }
}
