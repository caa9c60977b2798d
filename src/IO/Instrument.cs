/*
 * Wraps a VISA session to one instrument through the Native interop layer and loads the VISA
 * library on demand. The static Find call opens a temporary resource manager, lists USB INSTR
 * resource strings, and closes its handles before it returns. Constructing an Instrument opens a
 * resource manager and then the named resource, throwing if either step fails; Dispose or the
 * finalizer closes both handles, once. Model, Serial, Version, GetUpdateUid and EnterUpdateMode
 * send SCPI text through _IoWrite and read replies through _IoRead. The status and ID methods
 * report failure by returning false rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace Fenlerio.Firmware.IO
{
    public class Instrument : IDisposable
    {
        public static bool IsVisaLoaded { get { return (Native.IsLibraryLoaded); } }
        public static bool VisaLoad() { return (Native.LoadVisa()); }
        public static bool VisaUnload() { return (Native.UnloadVisa()); }



        public static string[] Find()
        {
            List<string> retVal = new List<string>();
            // VISA search expression: any USB interface number, then any resource name ending in
            // INSTR.
            string findExpression = "USB[0-9]*::?*INSTR";
            StringBuilder desc = new StringBuilder(256);
            ViStatus result;

            UInt32 mgr = 0;
            UInt32 findList = 0;
            UInt32 count;

            //
            // Initialize the VISA interface if it hasn't been done already.
            //
            if (!IsVisaLoaded)
            {
                // If the library fails to load, mgr stays 0 and Find returns an empty array.
                if (VisaLoad())
                {
                    result = Native.viOpenDefaultRM(out mgr);
                    if (ViStatus.VI_SUCCESS != result)                              mgr = 0;
                }
            }
            else
            {
                result = Native.viOpenDefaultRM(out mgr);
                if (ViStatus.VI_SUCCESS != result)                              mgr = 0;
            }

            if (0 != mgr)
            {
                result = Native.viFindRsrc(mgr, findExpression, out findList, out count, desc);
                // viFindRsrc fills desc with the first match, and each viFindNext refills it after
                // the Clear. The first non-success status ends the loop.
                while (ViStatus.VI_SUCCESS == result)
                {
                    retVal.Add(desc.ToString());
                    desc.Clear();

                    result = Native.viFindNext(findList, desc);
                }

                // findList stays 0 when no resource matched; it is closed here either way. The
                // resource manager opened for the search is closed too, so nothing stays open
                // after Find.
                Native.viClose(findList);
                Native.viClose(mgr);
            }

            return(retVal.ToArray());
        }



        //
        // Private data members
        //
        UInt32      m_Mgr;
        UInt32      m_Inst;
        /// <summary>
        /// Makes the cleanup in Dispose run only once, whether Dispose is called directly or from
        /// the finalizer.
        /// </summary>
        Boolean     m_IsDisposed = false;

        #region Constructors, Destructors, and Disposers

        public Instrument(string path)
        {
            ViStatus result;

            m_Mgr   = 0;
            m_Inst  = 0;

            if (!IsVisaLoaded)
            {
                // Failing to load the library raises a plain Exception, not a VisaException.
                if (!VisaLoad())                    throw new Exception("Unable to load NI-VISA");
            }

            result  = Native.viOpenDefaultRM(out m_Mgr);
            if (ViStatus.VI_SUCCESS != result)      throw new VisaException(result, "Unable to open VISA resource manager");

            // Opens with access mode 0 and a 2000 ms open timeout. If this fails, m_Mgr is already
            // open and m_Inst stays 0.
            result  = Native.viOpen(m_Mgr, path, 0, 2000, out m_Inst);
            if (ViStatus.VI_SUCCESS != result)      throw new VisaException(result, "Unable to open the specified VISA resource");
        }

        ~Instrument()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (m_IsDisposed)       return;
            m_IsDisposed = true;

            // The instrument handle is closed before the resource manager that opened it. The
            // close calls are skipped once the library is unloaded, but the handles are still
            // zeroed.
            if (0 != m_Inst)
            {
                if (Native.IsLibraryLoaded) Native.viClose(m_Inst);
                m_Inst = 0;
            }

            if (0 != m_Mgr)
            {
                if (Native.IsLibraryLoaded) Native.viClose(m_Mgr);
                m_Mgr = 0;
            }
        }

        #endregion
        #region Status flags

        public bool Clear()
        {
            ViStatus result;
            bool retVal;

            try
            {
                // Every failure, including this check and a non-success status, falls into the
                // general catch and becomes false. ThreadAbortException is rethrown so that thread
                // aborts still propagate.
                if (!IsConnected)           throw new Exception("Not connected to a VISA resource");

                result = Native.viClear(m_Inst);
                if (ViStatus.VI_SUCCESS != result)      throw new VisaException(result);

                retVal = true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                retVal = false;
            }

            return(retVal);
        }

        public bool ReadSTB(out UInt16 stb)
        {
            // Assigned before anything can fail, so stb reads 0 whenever false is returned before
            // the native call.
            stb = 0;
            ViStatus result;
            bool retVal;

            try
            {
                if (!IsConnected) throw new Exception("No VISA resource connected");

                result = Native.viReadSTB(m_Inst, out stb);
                if (ViStatus.VI_SUCCESS != result)      throw new VisaException(result);

                retVal = true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                retVal = false;
            }

            return(retVal);
        }

        #endregion
        #region Common properties

        const string SCPI_MODEL     = "EQUIP?";
        const string SCPI_SERIAL    = "SN?";
        const string SCPI_VERSION   = "VER?";
        const string SCPI_UPDATE    = "CAL:UPDATE {0}";
        const string SCPI_UID       = "CAL:UID?";

        /// <summary>
        /// Each read of these properties sends a fresh query; an empty string means the write or
        /// the read failed.
        /// </summary>
        public string Model { get { return (_IoQuery(SCPI_MODEL)); } }
        public string Serial { get { return (_IoQuery(SCPI_SERIAL)); } }
        public string Version { get { return (_IoQuery(SCPI_VERSION)); } }

        /// <summary>
        /// Tracks only the instrument handle, not the resource manager.
        /// </summary>
        public bool IsConnected { get { return (0 != m_Inst); } }

        public bool GetDeviceId(out UInt16 vid, out UInt16 pid)
        {
            vid = 0;
            pid = 0;

            bool retVal;

            try
            {
                if (!IsConnected)       throw new Exception("Not connected to a VISA resource");

                UInt16 interfaceType;
                ViStatus result;

                result = Native.viGetAttribute(m_Inst, ViAttributes.VI_ATTR_INTF_TYPE, out interfaceType);
                if (ViStatus.VI_SUCCESS != result)              throw new VisaException(result);
                // VISA reports interface type 7 for USB. The vendor and model attributes are only
                // read for USB sessions.
                if (7 != interfaceType)                         throw new Exception("Must be a USB device");

                // If a later call fails, vid may already hold a value even though false is
                // returned.
                result = Native.viGetAttribute(m_Inst, ViAttributes.VI_ATTR_MANF_ID, out vid);
                if (ViStatus.VI_SUCCESS != result)              throw new VisaException(result);

                result = Native.viGetAttribute(m_Inst, ViAttributes.VI_ATTR_MODEL_CODE, out pid);
                if (ViStatus.VI_SUCCESS != result)              throw new VisaException(result);

                retVal = true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                retVal = false;
            }

            return (retVal);
        }

        public bool GetUpdateUid(out UInt16 vid, out UInt16 pid)
        {
            vid = 0;
            pid = 0;

            // Returns false without sending anything when there is no session.
            if (!IsConnected)                               return (false);

            bool retVal;

            try
            {
                string response = _IoQuery(SCPI_UID);
                // Expects exactly two comma-separated fields, so "#H1234,#H5678" gives vid 0x1234
                // and pid 0x5678. An empty reply from a failed query splits into one field and
                // yields false.
                string[] splitted = response.Split(",".ToCharArray());

                if (2 != splitted.Length)                       throw new Exception("Invalid response to CAL:UID query");
                if (!_ToWord(splitted[0], out vid))             throw new Exception("Invalid vendor ID returned from the instrument");
                if (!_ToWord(splitted[1], out pid))             throw new Exception("Invalid product ID returned from the instrument.");

                retVal = true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                retVal = false;
            }

            return (retVal);
        }

        public void EnterUpdateMode(string pwd)
        {
            if (0 == m_Inst)                    throw new Exception("Not connected to a VISA session");

            // pwd is inserted as-is, so "abc" sends "CAL:UPDATE abc". No reply is read.
            string cmd = string.Format(SCPI_UPDATE, pwd);

            // Unlike the query methods, a failed write here throws instead of returning false.
            if (!_IoWrite(cmd))                 throw new Exception("Unable to write to instrument");
        }

        private bool _ToWord(string src, out UInt16 word)
        {
            word = 0;
            src = src.TrimStart();

            bool retVal;
            int radix;

            // A "#H", "#O" or "#B" prefix selects base 16, 8 or 2, with the letter
            // case-insensitive. Any other letter after '#' returns false, and no '#' means base
            // 10.
            if ('#' == src[0])
            {
                switch(char.ToUpper(src[1]))
                {
                    case 'H':   radix   = 16;   break;
                    case 'O':   radix   = 8;    break;
                    case 'B':   radix   = 2;    break;
                    default:                  return(false);
                }

                // Strips the two prefix characters: "#h00FF" becomes "00FF", which parses to 255.
                src = src.Remove(0, 2);
            }
            else
            {
                radix = 10;
            }

            try
            {
                // Bad digits or values above 65535 make Convert throw, which becomes false; for
                // example, "70000" fails.
                word = Convert.ToUInt16(src, radix);
                retVal = true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                retVal = false;
            }

            return (retVal);
        }

        private bool _IoWrite(string cmd)
        {
            bool retVal = false;

            if (0 != m_Inst)
            {
                UInt32 count;
                ViStatus result;

                VisaString out_command = new VisaString(cmd);
                result = Native.viWrite(m_Inst, out_command, out count);
                // Success depends only on the returned status.
                retVal = (ViStatus.VI_SUCCESS == result);
            }

            return (retVal);
        }

        private bool _IoRead(out string rsp)
        {
            bool retVal = false;
            rsp = null;

            if (0 != m_Inst)
            {
                UInt32 count;
                ViStatus result;

                //
                // Allocate an input buffer and read
                //
                StringBuilder in_stream = new StringBuilder(256);
                // A single read of up to 256 characters; any remainder of a longer reply is not
                // read by this call.
                result = Native.viRead(m_Inst, in_stream, 256, out count);
                retVal = (ViStatus.VI_SUCCESS == result);
                if (retVal)
                {
                    rsp = in_stream.ToString();
                    // Drops the last of count characters: with count 6 and text "ABC12\n", rsp
                    // becomes "ABC12". When count is 0, the whole buffer text is kept.
                    if (0 != count)             rsp = rsp.Substring(0, (int)count - 1);
                }
            }

            return (retVal);
        }

        private string _IoQuery(string cmd)
        {
            string rsp = string.Empty;

            if (_IoWrite(cmd))
            {
                // A failed write leaves rsp empty, and a failed read resets the null from _IoRead
                // to empty, so callers never receive null.
                if (!_IoRead(out rsp))          rsp = string.Empty;
            }

            return (rsp);
        }
        #endregion
    }
}
