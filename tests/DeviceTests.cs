/*
 * Unit tests that build devices straight from model and version strings, with no network, and
 * check how each class splits the version and answers its capability and upgrade questions. The
 * last test writes a password-protected zip made by StandInTests.Zip and checks the text that
 * FirmwareUploader.ExtractZipFile leaves in a folder.
 */
using System.IO;
using System.Text;
using jallano;
using jallano.Devices;
using Xunit;

namespace jallano.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void iTachSplitsItsVersionAndTellsWhatItIs()
        {
            iTach device = new iTach { Model = "iTachIP2IR", Version = "710-1005-05" };
            Assert.Equal(new[] { "710", "1005", "05", "" }, new[] { device.MajorVersion, device.DeviceID, device.MinorVersion, device.BuildSuffix });
            Assert.True(device.isValidVersion() && device.IsIRDevice() && device.HasPOEOption() && device.CanUpgrade());
            // 710-1005-05 has no suffix, so it is not a dev build and NeedsUpgrade is false;
            // iTachIP2IR has no "WF", so it is not Wi-Fi.
            Assert.False(device.IsWifi() || device.IsDevBuild() || device.NeedsUpgrade());

            device = new iTach { Model = "iTachWF2IR", Version = "710-2000-10Z" };
            Assert.Equal("Z", device.BuildSuffix);
            Assert.Equal("10", device.MinorVersion);
            Assert.True(device.IsWifi() && device.IsDevBuild() && device.NeedsUpgrade());
            Assert.False(device.HasPOEOption());

            device = new iTach { Model = "iTachIP2SL", Version = "710-1005" };
            // 710-1005 has only two parts, so the version fails to parse and CanUpgrade follows
            // it; iTachIP2SL contains no "IR".
            Assert.False(device.IsIRDevice() || device.isValidVersion() || device.CanUpgrade());
        }

        [Fact]
        public void FlexIsWifiByDeviceIdAndNeedsUpgradeBefore13()
        {
            // A Flex goes by device ID rather than model, so ID 2000 makes this iTachFlexEthernet
            // count as Wi-Fi.
            Flex device = new Flex { Model = "iTachFlexEthernet", Version = "710-2000-13" };
            Assert.True(device.IsWifi() && device.IsIRDevice());
            Assert.False(device.NeedsUpgrade());

            device.Version = "710-3000-12";
            Assert.False(device.IsWifi());
            Assert.True(device.NeedsUpgrade());

            device.Version = "710-2000-10Z";
            // Both reasons hold here: minor 10 is at most 12, and Z marks a dev build.
            Assert.True(device.NeedsUpgrade());
        }

        [Fact]
        public void GC100SplitsItsVersionAndCannotUpgrade()
        {
            GC100 device = new GC100 { Version = "3.0-12" };
            Assert.Equal("3.0", device.MajorVersion);
            Assert.Equal("12", device.MinorVersion);
            Assert.True(device.isValidVersion() && device.IsIRDevice());
            Assert.False(device.IsWifi() || device.HasPOEOption() || device.IsDevBuild() || device.CanUpgrade() || device.NeedsUpgrade());

            device.Version = "710-1005-05";
            Assert.False(device.isValidVersion());
        }

        [Fact]
        public void ExtractZipFileWritesEachFileWithThePassword()
        {
            string zip = Path.GetTempFileName();
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllBytes(zip, StandInTests.Zip("secret", ("pages/index.htm", "<html>index</html>")));

            new FirmwareUploader(new iTach()).ExtractZipFile(zip, "secret", folder);

            // The expected path drops the entry's pages/ folder, so the entry is expected under
            // its file name alone.
            Assert.Equal("<html>index</html>", File.ReadAllText(Path.Combine(folder, "index.htm"), Encoding.ASCII));
        }
    }
}
