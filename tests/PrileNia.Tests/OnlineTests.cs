/*
 * Runs VersionHelper, the downloader, AdManager and LostInfoLoader against a FileServer serving a
 * temporary folder on a free loopback port. The constructor starts the server and points
 * Config.Instance.Default.UpdateServer at its prefix. Dispose puts the saved address back, stops
 * the server and deletes the folder. Each test writes the JSON or binary files it needs into that
 * folder before calling the code under test. The Config collection keeps these tests from running
 * alongside ConfigTests, which also read and write the settings.
 */
using System.Net;
using System.Net.Sockets;
using HttpDownload;
using ImageFormat;
using PrileNia;
using PrileNia.Resources;
using ProgrammerStandIn;
using UpdateServer;
using UsbSupport;
using Xunit;
using static UsbSupport.UsbFlashProgrammer;

namespace PrileNia.Tests
{
    /// <summary>Version check, downloads and announcements against the stand-in update server on this machine.</summary>
    [Collection("Config")]
    public class OnlineTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("prilenia-web").FullName;
        private readonly FileServer _server;
        /// <summary>
        /// The field initializer captures this value before the constructor body overwrites
        /// UpdateServer, so Dispose can restore it.
        /// </summary>
        private readonly string _savedServer = Config.Instance.Default.UpdateServer;

        public OnlineTests()
        {
            _server = new FileServer(_folder, $"http://127.0.0.1:{FreePort()}/");
            _server.Start();
            Config.Instance.Default.UpdateServer = _server.Prefix;
        }

        public void Dispose()
        {
            Config.Instance.Default.UpdateServer = _savedServer;
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Binding to port 0 lets the system choose an unused port. The listener is then stopped,
        /// so the caller can either bind that port or leave it unanswered.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// version.json carries UrlCount as a string, one software URL and one firmware URL on this
        /// server, and the NewURL page. Doubled braces are literal braces in the interpolated
        /// string.
        /// </summary>
        private void WriteVersion(string soft, string firm, int parts = 1)
        {
            File.WriteAllText(Path.Combine(_folder, "version.json"),
                $"{{\"UrlCount\":\"{parts}\",\"SoftVersion\":\"{soft}\",\"FirmVersion\":\"{firm}\"," +
                $"\"SoftUrls\":[\"{_server.Prefix}soft/setup.exe\"],\"FirmUrls\":[\"{_server.Prefix}firm/image.bin\"],\"NewURL\":\"{_server.Prefix}index.html\"}}");
        }

        [Fact]
        public async Task VersionCheckReadsTheOfferedVersionsAndComparesThem()
        {
            WriteVersion("99.0.0", "1.2.3");
            // The test expects an offered 1.2.3 not to count as new against an installed 1.2.10. A
            // plain string comparison would get this wrong, since "1.2.10" sorts before "1.2.3".
            VersionHelper.Instance.CurrentFirmVersion = "1.2.10";

            Assert.True(await VersionHelper.Instance.CheckNewVersion());

            Assert.Equal("99.0.0", VersionHelper.Instance.NewSoftVersion);
            Assert.Equal("1.2.3", VersionHelper.Instance.NewFirmVersion);
            Assert.Equal(_server.Prefix + "index.html", VersionHelper.Instance.NewURL);
            Assert.True(VersionHelper.isSoftwareNew());
            Assert.False(VersionHelper.IsFirmwareNew());
        }

        [Fact]
        public async Task OfferOfTheInstalledVersionIsNotNew()
        {
            string installed = SoftVersionInfo.Instance.Version;
            WriteVersion(installed, "1.0.0");

            Assert.True(await VersionHelper.Instance.CheckNewVersion());

            Assert.False(VersionHelper.isSoftwareNew());
            // Every dot-separated part of the installed version must parse as an integer.
            Assert.All(installed.Split('.'), part => Assert.True(int.TryParse(part, out _), installed));
        }

        [Fact]
        public async Task MirrorThatDoesNotAnswerIsPassedOver()
        {
            WriteVersion("2.0.0", "3.0.0");
            // UpdateServer can list several servers separated by ';'. The first one here is a free
            // port nobody listens on, and the request still succeeds from the second. Argument 1
            // selects the firmware URLs and version; the multi-part test passes 0 to get the
            // software ones.
            Config.Instance.Default.UpdateServer = $"http://127.0.0.1:{FreePort()}/;{_server.Prefix}";

            var (success, urls, info, _) = await VersionHelper.Instance.GetDownloadInfoWithRetry(1);

            Assert.True(success);
            Assert.Equal("3.0.0", info.FirmVersion);
            Assert.Equal(new[] { _server.Prefix + "firm/image.bin" }, urls);
        }

        [Fact]
        public async Task MultiPartDownloadGivesTheFileBackWhole()
        {
            // UrlCount 3 makes the download fetch setup.exe.1 to setup.exe.3, each 100,000 bytes.
            // SmartDownloadAsync must join them into a single setup.exe and leave no part files in
            // the target folder.
            WriteVersion("2.0.0", "3.0.0", parts: 3);
            var whole = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
            Directory.CreateDirectory(Path.Combine(_folder, "soft"));
            for (int i = 0; i < 3; i++)
            {
                File.WriteAllBytes(Path.Combine(_folder, "soft", $"setup.exe.{i + 1}"), whole.Skip(i * 100_000).Take(100_000).ToArray());
            }
            var (success, urls, info, download) = await VersionHelper.Instance.GetDownloadInfoWithRetry(0);
            Assert.True(success);
            var target = Directory.CreateTempSubdirectory("prilenia-dl").FullName;

            bool ok = await download.SmartDownloadAsync(info.GetCompleteUrl(urls[0]), info.GetFileNameFromUrl(urls[0]), target);

            Assert.True(ok);
            Assert.Equal(whole, File.ReadAllBytes(Path.Combine(target, "setup.exe")));
            Assert.Single(Directory.GetFiles(target));
            Directory.Delete(target, true);
        }

        [Fact]
        public async Task AnnouncementIsNewOnceThenRemembered()
        {
            // A fresh GUID keeps the ID unseen by earlier runs, so ContainsId stays false until
            // SaveId records it.
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(_folder, "ad.json"), $"{{\"id\":\"{id}\",\"show\":\"1\",\"cn\":\"公告\",\"en\":\"Notice\"}}");

            AdInfo ad = await AdManager.GetNewAdAsync();

            Assert.Equal(id, ad.Id);
            Assert.Equal("Notice", ad.En);
            Assert.False(AdManager.ContainsId(ad.Id));
            Assert.True(AdManager.SaveId(ad.Id));
            Assert.True(AdManager.ContainsId(ad.Id));
        }

        [Fact]
        public async Task LostListIsReadInEitherForm()
        {
            // The lost list is read either from an object's "lost" array or from a bare array.
            // 4294967295 is uint.MaxValue, and an object without "lost" gives an empty list.
            File.WriteAllText(Path.Combine(_folder, "lost.json"), "{\"lost\":[17,4294967295]}");
            Assert.Equal(new uint[] { 17, 4294967295 }, await LostInfoLoader.LoadLostInfoAsync());

            File.WriteAllText(Path.Combine(_folder, "lost.json"), "[5]");
            Assert.Equal(new uint[] { 5 }, await LostInfoLoader.LoadLostInfoAsync());

            File.WriteAllText(Path.Combine(_folder, "lost.json"), "{\"other\":1}");
            Assert.Empty(await LostInfoLoader.LoadLostInfoAsync());
        }
    
        /// <summary>
        /// The firmware job below FirmwareUpgrader (which reports to the WPF screen): the image the
        /// server offers is downloaded to memory and flashed to the programmer in its boot loader.
        /// </summary>
        [Fact]
        public async Task FirmwareFromServerIsRefusedWithWrongChecksumAndFlashedWhenGood()
        {
            // The device starts in boot mode and is picked from the listed paths by its end
            // matching device.Path.
            var device = Bus.Attach(new ProgrammerDevice("20995001") { BootMode = true });
            var usb = new UsbFlashProgrammer();
            try
            {
                Assert.True(usb.OpenDevice(ListDevicePaths(Writer.guid).Single(p => p.EndsWith(device.Path))));
                ImageHeader header = usb.ReadHeader(Writer.RegInfAddr).Value;
                byte[] payload = Enumerable.Range(0, 200).Select(i => (byte)(i * 3 + 1)).ToArray();
                // AddSum is off by one, so the downloaded image is refused and the application
                // area stays all 0xFF.
                var file = new ImageFileHeader
                {
                    DeviceGuid = header.GetGuid().Value,
                    PayloadLength = (uint)payload.Length,
                    XorSum = payload.Aggregate((byte)0, (x, b) => (byte)(x ^ b)),
                    AddSum = (uint)payload.Sum(b => b) + 1,
                };
                WriteVersion("1.0.0", "9.0.0");
                Directory.CreateDirectory(Path.Combine(_folder, "firm"));
                string served = Path.Combine(_folder, "firm", "image.bin");
                uint app = header.AppStartAddress - ProgrammerDevice.McuBase;

                File.WriteAllBytes(served, Serialization.ByteSerializer.Serialize(file).Concat(payload).Concat(new byte[4]).ToArray());
                var (ok, image) = await VersionHelper.Instance.DownloadNewFirm2Buf();
                Assert.True(ok);
                Assert.Equal(ProgramResult.FILE_NOT_RIGHT, usb.FlashImage(image, image.Length, header, null));
                Assert.All(device.Mcu.Read(app, payload.Length), b => Assert.Equal(0xFF, b));

                // Decrementing restores the true sum. The progress callback then collects
                // percentages, and the last one must be 100.
                file.AddSum--;
                File.WriteAllBytes(served, Serialization.ByteSerializer.Serialize(file).Concat(payload).Concat(new byte[4]).ToArray());
                (ok, image) = await VersionHelper.Instance.DownloadNewFirm2Buf();
                var percents = new List<int>();
                Assert.True(usb.StartCommand());
                Assert.Equal(ProgramResult.NO, usb.FlashImage(image, image.Length, header, percents.Add));
                Assert.Equal(payload, device.Mcu.Read(app, payload.Length));
                Assert.Equal(100, percents.Last());
            }
            finally
            {
                usb.CloseDevice();
                Bus.Detach(device);
            }
        }
    }
}
