/*
 * Drives FWUpdate end to end against an InstrumentStandIn on 127.0.0.1. The tests check what the
 * library reads from the instrument, how it compares revisions and models, how locking, LAN
 * changes and the update behave, and the messages its failures carry. xUnit makes a new class
 * instance per test, so each test gets a fresh standIn and Packages folder from the field
 * initializers, and Dispose closes both. The standIn binds the fixed ports 5025 and 21, so the
 * collection turns off parallel runs and only one listens at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using StandIn;
using Xunit;

namespace Keysight.FWUpdate.Tests
{
    [CollectionDefinition("Instrument", DisableParallelization = true)]
    public class InstrumentCollection { }

    /// <summary>
    /// Each test starts its own instrument stand-in on the fixed ports 5025 and 21.
    /// </summary>
    [Collection("Instrument")]
    public class InstrumentTests : IDisposable
    {
        private const string Address = "127.0.0.1";
        private readonly InstrumentStandIn standIn = new InstrumentStandIn().Start();
        private readonly Packages packages = new Packages();

        public void Dispose()
        {
            standIn.Dispose();
            packages.Dispose();
        }

        /// <summary>
        /// xUnit's Assert.Throws matches the exact type, so this also checks that the library
        /// throws plain Exception, not a subclass.
        /// </summary>
        private static string Throws(Action action) => Assert.Throws<Exception>(action).Message;

        private static FWUpdate Connected(string package)
        {
            var update = new FWUpdate();
            update.LoadFirmwarePackage(package);
            update.ConnectInstrument(Address);
            return update;
        }

        /// <summary>
        /// The standIn changes Revision only when it gets REBoot. This polls for up to 5000 ms and
        /// gives false if the revision never arrives.
        /// </summary>
        private bool Rebooted(string revision) => SpinWait.SpinUntil(() => standIn.Revision == revision, 5000);

        /// <summary>
        /// Gives the values in the order IP, mask, gateway, DNS; ToString lets them be compared
        /// with the standIn's strings.
        /// </summary>
        private static string[] Addresses(InstrumentInfo info) =>
            new[] { info.IpAddress, info.SubnetMask, info.Gateway, info.DNS }.Select(address => address.ToString()).ToArray();

        [Fact]
        public void ConnectReadsTheInstrument()
        {
            var update = new FWUpdate();
            update.Connect(Address);
            InstrumentInfo info = update.InstrumentInfo;

            Assert.Equal(new[] { standIn.Maker, standIn.Model, standIn.Serial, standIn.Revision }, new[] { info.Company, info.ModelNumber, info.SerialNumber, info.FirmwareRevision });
            // Keys are listed in the same order as Addresses, so each pair lines up.
            Assert.Equal(new[] { "IPADdress", "SMASk", "GATeway", "DNS" }.Select(setting => standIn.Lan[setting]), Addresses(info));
            Assert.Equal("0", info.DHCP);
            // The MAC reply is quoted and the library keeps the quotes, while the address values
            // compare equal to the unquoted settings.
            Assert.Equal("\"" + standIn.MacAddress + "\"", info.MacAddress);
            Assert.Equal(0, info.OutputState);

            // The editable copies start equal to the read values; changing one gateway marks the
            // settings changed, and turning DHCP on makes IsEnabled false.
            Assert.False(info.CheckIfUserChangedSettings());
            info.GatewayEditable = "127.0.0.1";
            Assert.True(info.CheckIfUserChangedSettings());
            info.DHCPEditable = "1";
            Assert.False(info.IsEnabled);

            // A .invalid name never resolves, so the lookup fails; after Dispose nothing listens
            // on 5025, so the connection is refused.
            Assert.StartsWith("Unable to connect to instrument: ", Throws(() => new FWUpdate().Connect("no-such-instrument.invalid")));
            standIn.Dispose();
            Assert.Contains("refused", Throws(() => new FWUpdate().Connect(Address)));
        }

        [Fact]
        public void ChangesAndVerifiesLanSettings()
        {
            string[] settings = { "0", "127.0.0.2", "127.0.0.1", "255.255.0.0", "127.0.0.3" };
            // Without Connect the call returns false rather than throwing.
            Assert.False(new FWUpdate().ChangeLANSettings(settings[0], settings[1], settings[2], settings[3], settings[4]));

            var update = new FWUpdate();
            update.Connect(Address);
            // The standIn holds each value as pending and applies them all only when UPDate
            // arrives, so the verify reads them back applied.
            Assert.True(update.ChangeLANSettings(settings[0], settings[1], settings[2], settings[3], settings[4]));
            Assert.True(update.VerifyChangedLANSettings(settings[0], settings[1], settings[2], settings[3], settings[4]));

            var again = new FWUpdate();
            // The standIn listens on every address, so it is reached at the new IP and reports the
            // applied values.
            again.Connect("127.0.0.2");
            Assert.Equal(new[] { "127.0.0.2", "255.255.0.0", "127.0.0.1", "127.0.0.3" }, Addresses(again.InstrumentInfo));
        }

        [Fact]
        public void ConnectInstrumentComparesRevisions()
        {
            var update = new FWUpdate();
            update.LoadFirmwarePackage(packages.Upd("2.0.0", "RP7978A", "RP7979A"));

            // The status is how the package stands against the instrument. Instrument 1.0.0 makes
            // package 2.0.0 NEWER, and 10.0.0 must give OLDER even though "10.0.0" sorts before
            // "2.0.0" as text.
            foreach (var (revision, expected) in new[] { ("1.0.0", CompareReturn.NEWER), ("2.0.0", CompareReturn.SAME), ("3.0.0", CompareReturn.OLDER), ("10.0.0", CompareReturn.OLDER) })
            {
                standIn.Revision = revision;
                update.ConnectInstrument(Address);
                Assert.Equal(expected, update.FirmwareCompareStatus);
            }
            Assert.Equal(InstrumentType.WINCE, update.InstrumentType);
            Assert.False(update.IsRecoveryImage);
        }

        [Fact]
        public void ConnectInstrumentChecksAddressModelAndRecoveryImage()
        {
            var update = new FWUpdate();
            update.LoadFirmwarePackage(packages.Upd("2.0.0", "RP7978A"));

            Assert.Throws<ArgumentException>(() => update.ConnectInstrument(" "));

            standIn.Model = "RP7979A";
            // RP7979A is not among the models of this package, which lists only RP7978A.
            Assert.Contains("is not compatible with the firmware file", Throws(() => update.ConnectInstrument(Address)));

            standIn.Model = "RP7978A";
            // In recovery the standIn differs only in its update directory reply, \Temp\Update\
            // instead of \Flash\Update\. From that the library reports the revision as "Corrupt".
            standIn.RecoveryImage = true;
            update.ConnectInstrument(Address);
            Assert.True(update.IsRecoveryImage);
            Assert.Equal("Corrupt", update.InstrumentInfo.FirmwareRevision);

            standIn.RecoveryImage = false;
            update.ConnectInstrument(Address);
            Assert.False(update.IsRecoveryImage);
            Assert.Equal(standIn.Revision, update.InstrumentInfo.FirmwareRevision);
        }

        [Fact]
        public void LockedInstrumentUpdatesOnlyAfterUnlock()
        {
            // A non-empty password makes the standIn answer 0 to DIAGnostic:UPDate:ENABle? until
            // CALibrate:STATe ON,<password> matches.
            standIn.AdminPassword = "secret";
            FWUpdate update = Connected(packages.Upd("2.0.0", "RP7978A"));
            Assert.True(update.IsInstrumentLocked);
            Assert.StartsWith("Unable to update firmware. The update security feature is enabled", Throws(update.DoUpdate));

            // A wrong password makes the standIn queue error -224, and the instrument stays
            // locked.
            Assert.StartsWith("There was an error while attempting to unlock your instrument: ", Throws(() => update.UnlockInstrument("wrong")));
            Assert.True(update.IsInstrumentLocked);

            update.UnlockInstrument("secret");
            Assert.False(update.IsInstrumentLocked);
            update.DoUpdate();
            Assert.True(Rebooted("2.0.0"));
        }

        [Fact]
        public void UpdateSendsThePackageAndTheInstrumentReboots()
        {
            FWUpdate update = Connected(packages.Upd("2.0.0", "RP7978A", "RP7979A"));
            var statuses = new System.Collections.Generic.List<string>();
            update.SetStatusDelegate((status, percent, ip) => statuses.Add(status));

            update.DoUpdate();

            Assert.Contains("Copying...", statuses);
            // These two messages end with Environment.NewLine, while "Copying..." does not.
            Assert.Contains("Update file contents verified, No Error." + Environment.NewLine, statuses);
            Assert.Contains("Verifying Finished." + Environment.NewLine, statuses);
            // build.xml arrives byte for byte. The image arrives as Nk.hth equal to the
            // uncompressed bytes, so the gzip part was unpacked before sending.
            Assert.Equal(Encoding.UTF8.GetBytes(Packages.BuildXml("2.0.0", "", "RP7978A", "RP7979A")), standIn.Files["build.xml"]);
            Assert.Equal(Packages.Image("2.0.0"), standIn.Files["Nk.hth"]);
            // The working folder is removed once the update ends.
            Assert.False(Directory.Exists(update.WorkingDir));

            Assert.True(Rebooted("2.0.0"));
            update.ConnectInstrument(Address);
            Assert.Equal(CompareReturn.SAME, update.FirmwareCompareStatus);
        }

        [Fact]
        public void UpdateRefusesAndReportsFailures()
        {
            byte[] image = Packages.Image("2.0.0");
            string good = packages.Upd("good.upd", Packages.BuildXml("2.0.0", "<md5hash>" + Convert.ToHexString(MD5.HashData(image)) + "</md5hash>", "RP7978A"), image);
            // The first package carries the real MD5 of the image and the second a wrong one,
            // which the standIn's file check reports as a mismatch.
            string corrupt = packages.Upd("corrupt.upd", Packages.BuildXml("2.0.0", "<md5hash>00112233445566778899AABBCCDDEEFF</md5hash>", "RP7978A"), image);

            // With OutputOn the standIn answers 1 to OUTPut?, and the update is refused.
            standIn.OutputOn = true;
            Assert.StartsWith("A RPS is in an active state", Throws(Connected(good).DoUpdate));
            standIn.OutputOn = false;

            var update = new FWUpdate();
            update.Connect(Address);
            Assert.StartsWith("A valid firmware update package must be loaded", Throws(update.DoUpdate));

            update = Connected(good);
            update.DisconnectInstrument();
            Assert.StartsWith("A valid instrument must be connected", Throws(update.DoUpdate));

            // 1000 bytes is below the 60000-byte image; 1L << 30 (1 GiB) afterwards leaves ample
            // room.
            standIn.FreeSpace = 1000;
            Assert.StartsWith("Update failed: Insufficient memory on instrument.", Throws(Connected(good).DoUpdate));
            standIn.FreeSpace = 1L << 30;

            update = Connected(corrupt);
            string failure = Throws(update.DoUpdate);
            Assert.StartsWith("Update failed: ", failure);
            Assert.Contains("may be corrupted", failure);

            // The same FWUpdate works again after a failed update once a good package is loaded
            // and the instrument reconnected.
            update.LoadFirmwarePackage(good);
            update.ConnectInstrument(Address);
            update.DoUpdate();
            Assert.True(Rebooted("2.0.0"));
        }

        [Fact]
        public void UpdatesAPackageThatNamesItsImageExtension()
        {
            byte[] image = Packages.Image("2.0.0");
            FWUpdate update = Connected(packages.Upd("ext.upd", Packages.BuildXml("2.0.0", "<ImageExtension>.hth</ImageExtension>", "RP7978A"), image));

            update.DoUpdate();

            // With ImageExtension .hth the image keeps the name Nk.hth, the same one the other
            // tests get without the element.
            Assert.Equal(image, standIn.Files["Nk.hth"]);
            Assert.False(Directory.Exists(update.WorkingDir));
        }
    }
}
