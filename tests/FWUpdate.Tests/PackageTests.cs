/*
 * Checks what FWUpdate does without an instrument. It covers the supported model list, VISA
 * detection, reading .upd and .xs packages written by Packages, and the errors for a blank or
 * missing path, an unknown file type, an unsupported model, a cut length field and a drive that is
 * not removable. All tests share one Packages folder through IClassFixture, which xUnit creates
 * once for the class and disposes after its last test. For that reason each test writes under its
 * own file names.
 */
using System;
using System.IO;
using Xunit;

namespace Keysight.FWUpdate.Tests
{
    public class PackageTests : IClassFixture<Packages>
    {
        private readonly Packages packages;

        public PackageTests(Packages packages) { this.packages = packages; }

        [Fact]
        public void SupportedInstrumentsAreListedSorted()
        {
            // Sorted whatever order the library holds them in.
            Assert.Equal(new[] { "RP7978A", "RP7979A" }, new FWUpdate().GetSupportedInstruments());
        }

        [Fact]
        public void VisaIsNotInstalledHere()
        {
            // Holds only on a machine with no VISA library installed.
            Assert.False(new FWUpdate().IsVisaInstalled);
        }

        [Fact]
        public void LoadsUpdPackage()
        {
            string path = packages.Upd("2.1.0", "RP7979A", "RP7978A");
            var update = new FWUpdate();

            update.LoadFirmwarePackage(path);

            // Models keep their build.xml order, RP7979A first, and are not sorted.
            Assert.Equal(new[] { "RP7979A", "RP7978A" }, update.FirmwareFile.SupportedModels);
            Assert.Equal("2.1.0", update.FirmwareFile.FirmwareRevision);
            Assert.Equal("Firmware 2.1.0", update.FirmwareFile.Description);
            Assert.Equal(path, update.FirmwareFile.FilePath);
            Assert.False(update.FirmwareFile.FrontPanelUpdateSupported);
        }

        [Fact]
        public void LoadsXsPackage()
        {
            string path = packages.Xs("fw.xs", "1.0.5", "RP7978A", "RP7979A");
            var update = new FWUpdate();

            update.LoadFirmwarePackage(path);

            Assert.Equal(new[] { "RP7978A", "RP7979A" }, update.FirmwareFile.SupportedModels);
            Assert.Equal("1.0.5", update.FirmwareFile.FirmwareRevision);
            // Built from %supportedio, %imagetype and the file length; note "bytes" follows the
            // number with no space.
            Assert.Equal("Supported update methods: lan,usb\r\nUpdate size: " + new FileInfo(path).Length + "bytes\r\nType: Full firmware update\r\n",
                update.FirmwareFile.Description);
        }

        [Fact]
        public void RefusesBadPackages()
        {
            var update = new FWUpdate();

            Assert.Throws<ArgumentException>(() => update.LoadFirmwarePackage(" "));
            Assert.Throws<FileNotFoundException>(() => update.LoadFirmwarePackage(Path.Combine(packages.Dir, "missing.upd")));

            string other = Path.Combine(packages.Dir, "fw.zip");
            File.WriteAllText(other, "x");
            Assert.Equal("Invalid update file type", Assert.Throws<Exception>(() => update.LoadFirmwarePackage(other)).Message);

            string unsupported = packages.Xs("other.xs", "1.0", "N6705B");
            // The message names the package's model between blank lines.
            Assert.Contains("this instrument:\r\n\r\nN6705B\r\n\r\nwhich is not supported",
                Assert.Throws<Exception>(() => update.LoadFirmwarePackage(unsupported)).Message);

            // The length field claims 2^40 bytes of build.xml, far more than the file holds, so
            // reading it fails.
            string cut = packages.Upd("cut.upd", Packages.BuildXml("1.0", "", "RP7978A"), Packages.Image("1.0"), 1L << 40);
            Assert.StartsWith("Unable to read firmware file", Assert.Throws<Exception>(() => update.LoadFirmwarePackage(cut)).Message);
        }

        [Fact]
        public void RefusesUsbDriveThatIsNotRemovable()
        {
            var update = new FWUpdate();

            // Expects C: not to be a removable drive on the machine; INVALID gets the same
            // message.
            Assert.Equal("The given removeable drive was not found.", Assert.Throws<Exception>(() => update.SetUsbDrive(DriveLetter.C)).Message);
            Assert.Equal("The given removeable drive was not found.", Assert.Throws<Exception>(() => update.SetUsbDrive(DriveLetter.INVALID)).Message);
        }
    }
}
