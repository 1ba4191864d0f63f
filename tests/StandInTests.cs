using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceStandIn;
using ICSharpCode.SharpZipLib.Zip;
using jallano.Devices;
using jallano.FlexHttpModels;
using Xunit;
using FlexVersionException = jallano.FirmwareUploader.FlexVersionException;

namespace jallano.Tests
{
    /// <summary>
    /// The device stand-in, started once on 127.0.0.1 for all the tests that talk to a device
    /// </summary>
    public class StandInFixture
    {
        /// <summary>
        /// Share is set before Start because Start only adds the port 8080 prefix when Share is
        /// non-null. Share() below writes the catalogue files into this temp folder.
        /// </summary>
        public StandIn Device = new StandIn { Share = Directory.CreateTempSubdirectory().FullName };

        public StandInFixture()
        {
            Device.Start();
        }
    }

    /// <summary>
    /// Every test class in this collection gets the same StandInFixture instance, so the ports are
    /// bound once, and xUnit runs the tests of one collection one at a time.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInFixture> { }

    [Collection("stand-in")]
    public class StandInTests
    {
        private readonly StandIn standIn;

        public StandInTests(StandInFixture fixture)
        {
            standIn = fixture.Device;
        }

        /// <summary>
        /// Builds a zip in memory; with a null password the entries are stored unencrypted. Latin1
        /// turns each char into one byte, so "\x1f\x8b\xff\x80" becomes exactly those four bytes.
        /// Disposing the stream finishes the archive, and ToArray still works on the closed
        /// MemoryStream.
        /// </summary>
        public static byte[] Zip(string password, params (string Name, string Text)[] files)
        {
            MemoryStream zip = new MemoryStream();
            using (ZipOutputStream stream = new ZipOutputStream(zip) { Password = password })
            {
                foreach ((string name, string text) in files)
                {
                    stream.PutNextEntry(new ZipEntry(name));
                    stream.Write(Encoding.Latin1.GetBytes(text));
                }
            }
            return zip.ToArray();
        }

        /// <summary>
        /// Hands the task's SetResult to start as the callback, then blocks up to 30 s for it and
        /// fails the test if it never comes.
        /// </summary>
        private static T Await<T>(Action<Action<T>> start)
        {
            TaskCompletionSource<T> done = new TaskCompletionSource<T>();
            start(done.SetResult);
            Assert.True(done.Task.Wait(30000), "no callback");
            return done.Task.Result;
        }

        private void WaitFor(Func<StandIn, bool> condition)
        {
            for (int i = 0; i < 300 && !condition(standIn); i++)
            {
                Thread.Sleep(100);
            }
            lock (standIn)
            {
                Assert.True(condition(standIn));
            }
        }

        private static Flex Flex(string version)
        {
            return new Flex { Address = "127.0.0.1", Model = "iTachFlexWifi", Version = version };
        }

        [Fact]
        public void ReadsAFlexVersion()
        {
            jallano.FlexHttpModels.Version version = new jallano.FlexHttpModels.Version().Get<jallano.FlexHttpModels.Version>("127.0.0.1");
            Assert.Equal(standIn.Model, version.Model);
            Assert.Equal(standIn.Version, version.FirmwareVersion);
        }

        [Fact]
        public void ChangesAndReadsBackNetworkSettings()
        {
            new Network { Ssid = "home", SecurityMode = Network.SECURITY_WPA2, SecurityKey = "key" }.Post("127.0.0.1").Close();
            new Network { IpAddress = "10.1.2.3", SecurityMode = Network.SECURITY_WPA2 }.Put("127.0.0.1").Close();

            Network network = new Network().Get<Network>("127.0.0.1");
            Assert.Equal(("home", "10.1.2.3", Network.SECURITY_WPA2), (network.Ssid, network.IpAddress, network.SecurityMode));
        }

        [Fact]
        public void SendsAnIrCodeOnAChosenPort()
        {
            Code code = new Code { frequency = 38000, repeat = 2, preamble = "10,20", irCode = "30,40" };
            code.setIrPort(3);
            code.Post("127.0.0.1").Close();
            WaitFor(s => s.IrSent.Contains("sendir,1:3,1,38000,2,1,10,20,30,40"));
        }

        [Fact]
        public void FormatsTheDisk()
        {
            lock (standIn) standIn.Pages["old.htm"] = (new byte[1], null);
            new Format().Post("127.0.0.1").Close();
            WaitFor(s => s.Pages.Count == 0);
        }

        [Fact]
        public async Task LearnsAnIrCodeOrTimesOut()
        {
            Flex device = Flex("710-2000-13");
            Task<string> learned = Task.Run(() => device.GetNewLearner().Learn(10000));
            Code code = new Code { frequency = 40000, repeat = 1, irCode = "5,6,7" };
            code.setIrPort(2);
            while (await Task.WhenAny(learned, Task.Delay(200)) != learned)
            {
                code.Post("127.0.0.1").Close();
            }
            // With no preamble, the join leaves a leading comma that Trim removes, giving 5,6,7.
            Assert.Equal("sendir,1:2,1,40000,1,1,5,6,7", await learned);

            // Nothing is posted now, so after 300 ms Learn's wait throws TimeoutException, and its
            // finally block still sends stop_IRL and disconnects.
            Assert.Throws<TimeoutException>(() => device.GetNewLearner().Learn(300));
        }

        [Fact]
        public void UploadsFlexFirmwareUnderItsVersionRules()
        {
            byte[] firmware = Encoding.ASCII.GetBytes("FLEX-IMAGE-13 new format");
            UploadDataCompletedEventArgs e = Await<UploadDataCompletedEventArgs>(done =>
                new FirmwareUploader(Flex("710-2000-13")).UploadFlexFirmware(firmware, (d, args) => done(args)));
            Assert.Null(e.Error);
            WaitFor(s => s.Firmware.SequenceEqual(firmware));

            byte[] oldFormat = Encoding.ASCII.GetBytes("<710-2000-12> old format");
            // These cases expect FirmwareUploader to throw FlexVersionException in three
            // situations: for an image starting with <710-…> on a Flex at minor 13, for that image
            // on a dev build, and for the new image on a Flex at minor 12.
            Assert.Throws<FlexVersionException>(() => new FirmwareUploader(Flex("710-2000-13")).UploadFlexFirmware(oldFormat, null));
            Assert.Throws<FlexVersionException>(() => new FirmwareUploader(Flex("710-2000-10Z")).UploadFlexFirmware(oldFormat, null));
            Assert.Throws<FlexVersionException>(() => new FirmwareUploader(Flex("710-2000-12")).UploadFlexFirmware(firmware, null));
        }

        [Fact]
        public void UploadsTheIntermediateImageOnlyBefore13()
        {
            UploadDataCompletedEventArgs e = Await<UploadDataCompletedEventArgs>(done =>
                new FirmwareUploader(Flex("710-2000-12")).UploadFlexFirmwareIntermediate((d, args) => done(args)));
            Assert.Null(e.Error);
            // Only the text the intermediate image is expected to contain is checked, not its
            // whole content.
            WaitFor(s => Encoding.ASCII.GetString(s.Firmware).Contains("Wi-Fi intermediate"));

            Assert.Throws<FlexVersionException>(() => new FirmwareUploader(Flex("710-2000-13")).UploadFlexFirmwareIntermediate(null));
            Assert.Throws<FlexVersionException>(() => new FirmwareUploader(Flex("710-2000-10Z")).UploadFlexFirmwareIntermediate(null));
        }

        [Fact]
        public void UploadsTheFlexPageQueue()
        {
            string zip = Path.GetTempFileName();
            // The second entry holds the raw bytes 1f 8b ff 80, and the test expects them to
            // arrive unchanged with Content-Encoding gzip. success.html, added as plain text, is
            // expected to carry no encoding.
            File.WriteAllBytes(zip, Zip(null, ("web/index.htm", "index"), ("web/style.css", "\x1f\x8b\xff\x80")));
            FirmwareUploader uploader = new FirmwareUploader(Flex("710-2000-13"));
            uploader.AddFlexZippedPages(zip);
            uploader.AddFlexPageFile("success.html", "done");

            // Folds the three-argument completion into one value: a cancel becomes an
            // OperationCanceledException, so Assert.Null fails on a cancel as well as on an error.
            Exception error = Await<Exception>(done => uploader.StartFlexUpload((d, cancelled, err) => done(cancelled ? new OperationCanceledException() : err)));
            Assert.Null(error);
            WaitFor(s => s.Pages.ContainsKey("index.htm") && s.Pages["style.css"].Encoding == "gzip" && s.Pages["success.html"].Encoding == null);
            Assert.Equal(new byte[] { 0x1f, 0x8b, 0xff, 0x80 }, standIn.Pages["style.css"].Content);
        }

        [Fact]
        public void UploadsiTachFirmwareWithItsLogin()
        {
            string firmware = ":10000000AABBCCDD\r\n:00000001FF\r\n";
            Func<string, (int, string)> upload = password =>
            {
                FirmwareUploader uploader = new FirmwareUploader(new iTach { Address = "127.0.0.1", Version = "710-1005-05" });
                uploader.SetLogin("admin", password);
                return Await<(int, string)>(done => uploader.UploadiTachFirmware(firmware, (status, message) => done((status, message))));
            };
            try
            {
                standIn.Login = "admin:secret";
                Assert.Equal(FirmwareUploader.ITACH_SUCCESS, upload("secret").Item1);
                WaitFor(s => s.ITachFirmware == firmware);
                Assert.Equal(FirmwareUploader.ITACH_AUTHENTICATION_FAILED, upload("wrong").Item1);
                standIn.Locked = true;
                Assert.Equal(FirmwareUploader.ITACH_LOCKED, upload("secret").Item1);
            }
            finally
            {
                // Other tests using the shared fixture expect an unlocked device with no login.
                standIn.Login = null;
                standIn.Locked = false;
            }
        }

        [Fact]
        public void UploadsAniTachPage()
        {
            FirmwareUploader uploader = new FirmwareUploader(new iTach { Address = "127.0.0.1" });
            Assert.True(uploader.UploadiTachPage(Encoding.ASCII.GetBytes("<html>page</html>"), "page.htm"));
            WaitFor(s => Encoding.ASCII.GetString(s.MpfsFiles["page.htm"]) == "<html>page</html>");
        }

        [Fact]
        public void WaitsUntilTheDeviceIsAvailable()
        {
            Assert.True(new FirmwareUploader(Flex("710-2000-13")).WaitUntilAvailable(2));
        }

        /// <summary>
        /// For device "flex" this writes flex-firmware, flex-web.zip and a flex.csv catalogue
        /// listing both at URLs on port 8080, then points FIRMWARE_CSV_LOCATION at that CSV.
        /// </summary>
        private void Share(string device, string type, byte[] firmware, byte[] web)
        {
            File.WriteAllBytes(Path.Combine(standIn.Share, device + "-firmware"), firmware);
            File.WriteAllBytes(Path.Combine(standIn.Share, device + "-web.zip"), web);
            File.WriteAllText(Path.Combine(standIn.Share, device + ".csv"), "Device,Type,Asset,Oem,Version,Location\n" +
                $"{device},{type},firmware,,1,http://127.0.0.1:8080/{device}-firmware\n{device},{type},web,,1,http://127.0.0.1:8080/{device}-web.zip\n");
            Environment.SetEnvironmentVariable("FIRMWARE_CSV_LOCATION", $"http://127.0.0.1:8080/{device}.csv");
        }

        [Fact]
        public void UpdatesAFlexWithFirmwareAndPages()
        {
            byte[] firmware = Encoding.ASCII.GetBytes("FLEX-IMAGE-14 from the catalogue");
            Share("flex", "wifi", firmware, Zip(null, ("a.htm", "a"), ("success.html", "ok")));
            // Clearing first means the check below sees only pages written by this update.
            lock (standIn) standIn.Pages.Clear();

            new FirmwareUpdater(Flex("710-2000-13")).Update();

            WaitFor(s => s.Firmware.SequenceEqual(firmware) && s.Pages.ContainsKey("a.htm") && s.Pages.ContainsKey("success.html"));
        }

        [Fact]
        public void UpdatesAniTachWithFirmwareAndPages()
        {
            // The first update runs against a catalogue that lists only flex wifi entries with
            // empty files; nothing is checked for it beyond Update returning.
            Share("flex", "wifi", new byte[0], new byte[0]);
            new FirmwareUpdater(new iTach { Address = "127.0.0.1", Model = "iTachIP2IR", Version = "710-1005-05" }).Update();

            Share("itach", "ethernet", Encoding.ASCII.GetBytes(":00000001FF\r\n"), Zip(null, ("index.htm", "<p>i</p>"), ("b.js", "b")));

            new FirmwareUpdater(new iTach { Address = "127.0.0.1", Model = "iTachIP2IR", Version = "710-1005-05" }).Update();

            WaitFor(s => s.ITachFirmware == ":00000001FF\r\n" && s.MpfsFiles.ContainsKey("b.js")
                && Encoding.ASCII.GetString(s.MpfsFiles["index.htm"]) == "<p>i</p>");
        }
    }
}
