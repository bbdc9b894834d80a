using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Settings_Fenriro;
using Xunit;

// Each test changes the working directory, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Settings.Tests
{
    /// <summary>
    /// Runs each test in a fresh working folder holding onvif/, rtsp/ and sub/.
    /// </summary>
    public class AppSettingsTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the folder from before
        /// the test moved into its own.
        /// </summary>
        private readonly string previousFolder = Directory.GetCurrentDirectory();
        /// <summary>
        /// A random name per test instance keeps leftovers from an earlier run out of the way.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// If the machine reports no address, the fallback is loopback.
        /// </summary>
        private readonly string machineIp = HardwareInfo.GetLocalIPAddresses().FirstOrDefault() ?? "127.0.0.1";

        public AppSettingsTests()
        {
            foreach (string sub in new[] { "onvif", "rtsp", "sub" })
            {
                Directory.CreateDirectory(Path.Combine(folder, sub));
            }
            // Every relative path below, such as "onvif/config.xml", resolves against this folder.
            Directory.SetCurrentDirectory(folder);
        }

        public void Dispose()
        {
            // The working directory leaves the folder before the delete, because Windows will not
            // delete a directory that is a process's current directory.
            Directory.SetCurrentDirectory(previousFolder);
            Directory.Delete(folder, true);
        }

        private static string Read(string file, string name)
        {
            // First throws when the element is absent, so a missing tag fails the test rather than
            // comparing as empty.
            return XElement.Load(file).Descendants(name).First().Value;
        }

        private static ConfigManager.AppSettings Saved(string serverIp, string encoder, string width, string height)
        {
            ConfigManager.AppSettings settings = new ConfigManager.AppSettings
            {
                ServerIp = serverIp, Encoder = encoder, ScreenWidth = width, ScreenHeight = height,
                Login = "bob", Password = "secret", Framerate = 30, Bitrate = 2048, Model = "Cam"
            };
            settings.SaveToFile("onvif/config.xml");
            return settings;
        }

        [Fact]
        public void SaveToFileThenLoadFromFileGivesBackTheValues()
        {
            Saved("10.1.2.3", "H264", "1280", "720");

            ConfigManager.AppSettings loaded = new ConfigManager.AppSettings();
            loaded.LoadFromFile("onvif/config.xml");

            Assert.Equal(new object[] { "10.1.2.3", "rtsp://10.1.2.3/screenlive", "H264", "1280", "720", "bob", "secret", 30, 2048, "Cam" },
                new object[] { loaded.ServerIp, loaded.StreamURI, loaded.Encoder, loaded.ScreenWidth, loaded.ScreenHeight, loaded.Login, loaded.Password, loaded.Framerate, loaded.Bitrate, loaded.Model });
            Assert.Equal(new[] { "554", "1280", "30", "2048" }, new[] { "serverport", "width", "framerate", "bitrate" }.Select(name => Read("rtsp/config.xml", name)));
            // The sub stream keeps port 8554, width 704, 10 fps and 256 whatever main-stream
            // values were saved.
            Assert.Equal(new[] { "8554", "704", "10", "256" }, new[] { "serverport", "width", "framerate", "bitrate" }.Select(name => Read("sub/config.xml", name)));
        }

        [Fact]
        public void SaveToFileWritesH265ForTheMainStreamOnlyAndFallsBackTo1920x1080()
        {
            // Both the empty and the whitespace-only size count as blank and fall back to
            // 1920x1080.
            Saved("10.1.2.3", "H265", "", " ");

            Assert.Equal("Main", Read("onvif/config.xml", "h265_profile"));
            Assert.Equal(new[] { "H265", "1920", "1080" }, new[] { "codec", "width", "height" }.Select(name => Read("rtsp/config.xml", name)));
            Assert.Equal("H264", Read("sub/config.xml", "codec"));
        }

        [Fact]
        public void LoadFromFileReadsMissingValuesAsDefaultsAndThrowsOnANonNumber()
        {
            File.WriteAllText("onvif/config.xml", "<config><server_ip>10.1.2.3</server_ip></config>");
            ConfigManager.AppSettings settings = new ConfigManager.AppSettings();

            settings.LoadFromFile("onvif/config.xml");
            Assert.Equal(new object[] { 0, 0, "Unknown" }, new object[] { settings.Framerate, settings.Bitrate, settings.Model });

            // An absent number reads as 0, but a present non-numeric one throws.
            File.WriteAllText("onvif/config.xml", "<config><framerate>fast</framerate></config>");
            Assert.Throws<FormatException>(() => settings.LoadFromFile("onvif/config.xml"));
        }

        [Fact]
        public void RestoreDefaultsWritesAllThreeFilesFromThisMachine()
        {
            new ConfigManager.AppSettings().RestoreDefaults("onvif/config.xml");

            // Expected sizes come from the host running the test, not fixed numbers.
            string width = HardwareInfo.GetScreenWidth();
            string height = HardwareInfo.GetScreenHeight();
            Assert.Equal(new[] { machineIp, "admin", "H264", width, height }, new[] { "server_ip", "username", "encoding", "width", "height" }.Select(name => Read("onvif/config.xml", name)));
            Assert.Equal(new[] { machineIp, "554", width, height }, new[] { "serverip", "serverport", "width", "height" }.Select(name => Read("rtsp/config.xml", name)));
            Assert.Equal(new[] { machineIp, "8554", "704", "H264" }, new[] { "serverip", "serverport", "width", "codec" }.Select(name => Read("sub/config.xml", name)));
        }

        [Fact]
        public void CreateConfigKeepsAConfigOfThisMachine()
        {
            Saved(machineIp, "H265", "1280", "720");

            ConfigManager.AppSettings settings = new ConfigManager.AppSettings();
            settings.CreateConfig();

            Assert.Equal(new[] { "bob", "H265" }, new[] { settings.Login, settings.Encoder });
            Assert.Equal("bob", Read("onvif/config.xml", "username"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("203.0.113.9")]
        [InlineData(null)]
        public void CreateConfigRestoresDefaultsForAnAddressNotOfThisMachineOrNoConfig(string serverIp)
        {
            // Null means no config file exists at all.
            if (serverIp != null)
            {
                Saved(serverIp, "H265", "1280", "720");
            }

            ConfigManager.AppSettings settings = new ConfigManager.AppSettings();
            settings.CreateConfig();

            Assert.Equal(new[] { machineIp, "admin", "H264" }, new[] { "server_ip", "username", "encoding" }.Select(name => Read("onvif/config.xml", name)));
            Assert.Equal(new[] { machineIp, $"rtsp://{machineIp}/screenlive", "admin", "H264" }, new[] { settings.ServerIp, settings.StreamURI, settings.Login, settings.Encoder });
        }

        [Fact]
        public void HardwareInfoGivesIPv4AddressesOfThisMachineAndTheScreenSize()
        {
            // Assert.All also passes when the machine reports no addresses.
            Assert.All(HardwareInfo.GetLocalIPAddresses(), address =>
                Assert.True(IPAddress.TryParse(address, out IPAddress ip) && ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip)));
            Assert.True(int.Parse(HardwareInfo.GetScreenWidth()) > 0 && int.Parse(HardwareInfo.GetScreenHeight()) > 0);
        }
    }
}
