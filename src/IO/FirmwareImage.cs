/*
 * Opens a zip-based firmware package read-only and exposes what it contains. Open first closes any
 * earlier archive. It then requires an entry named manifest, whose key=value lines must supply at
 * least one device, a desc and a version. After that it records the names and total uncompressed
 * size of every other entry. Any failure inside Open resets the archive, file list, devices,
 * description and version, and returns false instead of throwing. While the archive is open,
 * GetStream hands out streams for single entries; Close or a later Open disposes the archive,
 * which also disposes the underlying file stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using System.IO;
using System.IO.Compression;
using System.Globalization;

namespace Fenlerio.Firmware.IO
{
    public class FirmwareImage
    {
        public const string             ARCHIVE_FILTER = "Fenlerio Firmware|*.wfz|";
        public const string             ARCHIVE_FILE_EXTENSION = ".wfz";

        const string                    PATH_MANIFEST = "manifest";
        const string                    PARAM_DEVICE = "device";
        const string                    PARAM_DESC = "desc";
        const string                    PARAM_VERSION = "version";

        /// <summary>
        /// Fixed en-US culture for hex parsing, so device values parse the same way on any machine.
        /// </summary>
        CultureInfo                     m_Lang = new CultureInfo("en-US");
        /// <summary>
        /// Non-null exactly while an archive is open; IsOpen tests this field.
        /// </summary>
        ZipArchive                      m_File = null;
        List<string>                    m_AllFiles = null;
        List<DeviceID>                  m_Devices = null;

        public FirmwareImage()
        {
            m_AllFiles = new List<string>();
            m_Devices = new List<DeviceID>();
        }

        public FirmwareImage(string archive)
            :   this()
        {
            Open(archive);
        }

        private bool _ParseManifest(Stream s)
        {
            // Bit mask of manifest keys still missing: 0x01 desc, 0x02 device, 0x04 version. Each
            // recognized key clears its bit, so repeated keys do no harm.
            UInt32 requiredParams = 0x07;
            string line;
            string[] splits;
            bool ok;

            //
            // Open up the manifest file
            //

            StreamReader reader = new StreamReader(s);
            while(!reader.EndOfStream)
            {
                // Only leading whitespace is trimmed, so a key must be followed directly by '='.
                // For example, "device = 1" gives the key "device ", which matches no case and is
                // ignored.
                line = reader.ReadLine().TrimStart();

                //
                // Skip empty lines and comments
                //
                if (string.IsNullOrWhiteSpace(line))                continue;
                if (line.StartsWith("#"))                           continue;
                if (line.StartsWith("//"))                          continue;
                if (line.StartsWith(";"))                           continue;

                //
                // Split the line at the first '=', assuming that there are no
                // other '=' symbols in the string.
                //
                splits = line.Split("=".ToCharArray(), 2);
                // A line with no '=' is skipped.
                if (2 != splits.Length)                             continue;

                // Keys are matched case-sensitively, and unknown keys are ignored.
                switch(splits[0])
                {
                    case PARAM_DEVICE:
                        UInt32 dev;
                        // Hex parse without a prefix, so "12345678" gives 0x12345678. A value that
                        // fails to parse skips the line and leaves the device bit set.
                        ok = UInt32.TryParse(splits[1].Trim(), NumberStyles.HexNumber, m_Lang, out dev);
                        if (!ok)    continue;

                        // The upper 16 bits become the vendor ID and the lower 16 the product ID:
                        // 0x12345678 yields vid 0x1234 and pid 0x5678. Every device line adds
                        // another entry.
                        UInt16 vid = (UInt16)((dev & 0xffff0000) >> 16);
                        UInt16 pid = (UInt16)(dev & 0x0000ffff);

                        m_Devices.Add(new DeviceID(vid, pid));
                        requiredParams &= ~0x02u;

                        break;
                    case PARAM_DESC:
                        // The value is stored untrimmed, and a later desc line overwrites it.
                        SupportedDeviceDescription = splits[1];

                        requiredParams &= ~0x01u;
                        break;
                    case PARAM_VERSION:
                        FirmwareVersion = splits[1];
                        requiredParams &= ~0x04u;

                        break;
                }

            }

            // True only when desc, device and version were each seen at least once.
            return(0u == requiredParams);
        }

        private void _ResetToDefault()
        {
            // Disposing the archive also disposes the file stream, because the archive was created
            // with leaveOpen false.
            if (null != m_File)        { m_File.Dispose(); m_File = null; }
            m_AllFiles.Clear();
            m_Devices.Clear();

            FirmwareVersion                     = null;
            SupportedDeviceDescription          = null;
        }

        public bool         Open(string archive)
        {
            bool retVal = false;
            FileStream input = null;
            ZipArchiveEntry manifest = null;

            // Closing first means a failed Open never leaves an earlier archive open.
            Close();

            //
            // Open and validate the filename
            //
            if (!File.Exists(archive))                                  return false;

            try
            {
                //
                // Open the input stream and read out the manifest file for
                // validation.
                //
                input = File.Open(archive, FileMode.Open, FileAccess.Read);
                // With leaveOpen false, the archive owns the input stream and disposes it along
                // with itself.
                m_File = new ZipArchive(input, ZipArchiveMode.Read, false);

                manifest = m_File.GetEntry(PATH_MANIFEST);
                // Throwing here routes to the catch block, which resets state; the caller only
                // sees false.
                if (null == manifest)                                           throw new FileNotFoundException("Manifest file could not be found");

                using (Stream s = manifest.Open())
                    if (!_ParseManifest(s))                                     throw new FormatException("Manifest file could not be parsed");


                FileBytes = 0;
                foreach(ZipArchiveEntry entry in m_File.Entries)
                {
                    // String comparison of each entry name with "manifest" keeps the manifest out
                    // of Files and FileBytes.
                    if (0 != string.Compare(PATH_MANIFEST, entry.FullName))
                    {
                        // Each entry's uncompressed length is capped at UInt32.MaxValue before it
                        // is added, so one oversized entry contributes exactly 4294967295.
                        if (entry.Length > UInt32.MaxValue) FileBytes += UInt32.MaxValue;
                        else FileBytes += (UInt32)entry.Length;
                        
                        m_AllFiles.Add(entry.FullName);
                    }
                }

                FileName                        = archive;
                retVal                          = true;
            }
            catch
            {
                _ResetToDefault();
                // The stream may already be disposed through the archive, so errors from disposing
                // it again are ignored.
                if (null != input)      { try { input.Dispose(); } catch { } input = null; }
            }

            return(retVal);
        }

        public void         Close()
        {
            if (!IsOpen)                                        return;

            m_File.Dispose();
            _ResetToDefault();
        }

        public bool         IsOpen { get { return(null != m_File); } }

        //
        // Public parameters
        //
        public string       FileName { get; private set; }
        public UInt32       FileBytes { get; private set; }

        /// <summary>
        /// Returns a copy, so changing the array does not touch the image's own list.
        /// </summary>
        public DeviceID[]   SupportedDevices { get { return(m_Devices.ToArray()); } }
        public string       SupportedDeviceDescription { get; private set; }

        public string       FirmwareVersion { get; private set; }
        public string[]     Files { get { return(m_AllFiles.ToArray()); } }

        /// <summary>
        /// Returns null and leaves length unchanged when no archive is open, the path matches no
        /// entry, or opening throws. Otherwise length receives the entry's uncompressed size,
        /// truncated to 32 bits, and the caller owns the returned stream.
        /// </summary>
        public Stream       GetStream(string archive_path, ref UInt32 length)
        {
            Stream retVal = null;

            try
            {
                if (IsOpen)
                {
                    ZipArchiveEntry file = m_File.GetEntry(archive_path);
                    if (null != file)
                    {
                        retVal      = file.Open();
                        length      = (UInt32)file.Length;
                    }
                }
            }
            catch { }

            return(retVal);
        }
    }
}
