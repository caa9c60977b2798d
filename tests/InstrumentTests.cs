using System;
using System.IO;
using System.Linq;

using Fenlerio.Firmware.IO;
using Xunit;

namespace Fenlerio.Firmware.Tests
{
    /// <summary>
    /// Runs Instrument through the real Native layer against the VISA stand-in (stubs/visa32.c),
    /// which reads its instruments from the file written here.
    /// </summary>
    public class InstrumentTests
    {
        const string USB_7  = "USB0::0x1234::0xABCD::SN100::INSTR";
        const string USB_9  = "USB0::0x5678::0x0001::SN200::INSTR";
        const string GPIB   = "GPIB0::5::INSTR";

        static InstrumentTests()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".visa");

            File.WriteAllLines(path, new[]
            {
                USB_7, "EQUIP?=MODEL-7", "SN?=SN100", "VER?=1.02", "CAL:UID?=#H1234,#HABCE",
                GPIB, "EQUIP?=MODEL-1", "CAL:UID?=#X12,34",
                USB_9, "EQUIP?=MODEL-9", "CAL:UID?=4660,43982",
            });
            Environment.SetEnvironmentVariable("VISA_STUB_INSTRUMENTS", path);
        }

        [Fact]
        public void Find_ListsTheUsbInstruments()
        {
            Assert.True(Instrument.VisaLoad());
            Assert.Equal(new[] { USB_7, USB_9 }, Instrument.Find());
        }

        [Fact]
        public void Identity_IsReadFromTheInstrument()
        {
            UInt16 vid, pid;

            using (Instrument inst = new Instrument(USB_7))
            {
                Assert.Equal("MODEL-7", inst.Model);
                Assert.Equal("SN100", inst.Serial);
                Assert.Equal("1.02", inst.Version);
                Assert.True(inst.GetDeviceId(out vid, out pid));
                Assert.Equal(0x1234, vid);
                Assert.Equal(0xABCD, pid);
            }
            using (Instrument inst = new Instrument(GPIB))
                Assert.False(inst.GetDeviceId(out vid, out pid));
        }

        [Fact]
        public void Package_SupportsOnlyItsDevices()
        {
            FirmwareImage img = new FirmwareImage(FirmwareImageTests.MakePackage("desc=Model 7\ndevice=1234ABCD\nversion=1\n", "main.bin"));
            Func<string, bool> supported = resource =>
            {
                UInt16 vid, pid;
                using (Instrument inst = new Instrument(resource))
                    Assert.True(inst.GetDeviceId(out vid, out pid));
                return img.SupportedDevices.Any(d => d.idVendor == vid && d.idProduct == pid);
            };

            Assert.True(supported(USB_7));
            Assert.False(supported(USB_9));
        }

        [Fact]
        public void UpdateMode_ClearsErrorReadsIdsAndSwitches()
        {
            UInt16 stb, vid, pid;

            using (Instrument inst = new Instrument(USB_9))
            {
                Assert.Equal(string.Empty, inst.Version);   // not answered: error flag
                Assert.True(inst.ReadSTB(out stb));
                Assert.Equal(0x80, stb);

                Assert.True(inst.Clear());
                Assert.True(inst.ReadSTB(out stb));
                Assert.Equal(0, stb);

                Assert.True(inst.GetUpdateUid(out vid, out pid));
                Assert.Equal(0x1234, vid);
                Assert.Equal(0xABCE, pid);

                inst.EnterUpdateMode("pwd");
                Assert.True(inst.ReadSTB(out stb));
                Assert.Equal(0, stb);
            }
        }

        [Fact]
        public void GetUpdateUid_ReadsRadixFormAndRefusesMalformed()
        {
            UInt16 vid, pid;

            using (Instrument inst = new Instrument(USB_7))
            {
                Assert.True(inst.GetUpdateUid(out vid, out pid));
                Assert.Equal(0x1234, vid);
                Assert.Equal(0xABCE, pid);
            }
            using (Instrument inst = new Instrument(GPIB))
                Assert.False(inst.GetUpdateUid(out vid, out pid));
        }

        [Fact]
        public void Open_MissingResource_ThrowsVisaException()
        {
            Assert.Throws<VisaException>(() => new Instrument("USB0::0x1234::0xABCD::NONE::INSTR"));
        }
    }
}
