using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

using Fenlerio.Firmware.IO;
using Xunit;

namespace Fenlerio.Firmware.Tests
{
    public class FirmwareImageTests
    {
        const string GOOD_MANIFEST = "# comment\n// comment\n; comment\ndesc=Model 7 and 9\n"
                                   + "device=1234ABCD\ndevice=56780001\ndevice=not-hex\nversion=2.1.0\n";

        /// <summary>
        /// Writes a package into a temp folder: the manifest (none when null) and the named files,
        /// each of them filled with its own length of bytes.
        /// </summary>
        internal static string MakePackage(string manifest, params string[] files)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + FirmwareImage.ARCHIVE_FILE_EXTENSION);

            using (ZipArchive zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                if (null != manifest)
                    using (Stream s = zip.CreateEntry("manifest").Open())
                        s.Write(Encoding.ASCII.GetBytes(manifest), 0, manifest.Length);
                for (int i = 0; i < files.Length; i++)
                    using (Stream s = zip.CreateEntry(files[i]).Open())
                        s.Write(Enumerable.Repeat((byte)i, 1000 * (i + 1)).ToArray(), 0, 1000 * (i + 1));
            }

            return (path);
        }

        [Fact]
        public void Open_GoodPackage_ReadsManifestAndFiles()
        {
            FirmwareImage img = new FirmwareImage();

            Assert.True(img.Open(MakePackage(GOOD_MANIFEST, "boot.bin", "fw/main.bin")));

            Assert.True(img.IsOpen);
            Assert.Equal(new[] { "1234:ABCD", "5678:0001" }, img.SupportedDevices.Select(d => string.Format("{0:X4}:{1:X4}", d.idVendor, d.idProduct)));
            Assert.Equal("Model 7 and 9", img.SupportedDeviceDescription);
            Assert.Equal("2.1.0", img.FirmwareVersion);
            Assert.Equal(new[] { "boot.bin", "fw/main.bin" }, img.Files);
            Assert.Equal(3000u, img.FileBytes);

            UInt32 length = 0;
            using (Stream s = img.GetStream("fw/main.bin", ref length))
            {
                byte[] data = new byte[4096];
                Assert.Equal(2000u, length);
                Assert.Equal(2000, s.Read(data, 0, data.Length) + s.Read(data, 0, data.Length));
                Assert.Equal(1, data[1999]);
            }
            img.Close();
        }

        [Fact]
        public void Open_BadPackage_IsRefusedAndLeavesImageClosed()
        {
            string[] bad =
            {
                MakePackage(null, "boot.bin"),
                MakePackage(GOOD_MANIFEST.Replace("version=", "; version="), "boot.bin"),
                MakePackage("desc=x\ndevice=not-hex\nversion=1\n", "boot.bin"),
                Path.Combine(Path.GetTempPath(), "no-such-package.wfz"),
            };
            FirmwareImage img = new FirmwareImage();

            foreach (string path in bad)
            {
                Assert.True(img.Open(MakePackage(GOOD_MANIFEST, "boot.bin")));

                Assert.False(img.Open(path), path);
                Assert.False(img.IsOpen);
                Assert.Empty(img.SupportedDevices);
                Assert.Empty(img.Files);
                Assert.Null(img.FirmwareVersion);
            }
        }
    }
}
