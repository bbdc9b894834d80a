/*
 * Keeps the settings of a video-streaming service in three XML files: a main ONVIF-style config,
 * and two RTSP server configs for a main stream and a fixed 704x576 sub-stream. AppSettings holds
 * the editable values. LoadFromFile reads them back from the main file, SaveToFile regenerates all
 * three files from them, and RestoreDefaults rebuilds all three from hardware queries and fixed
 * values before reloading. CreateConfig is the startup path: it loads the existing main file, or
 * writes defaults when the file is missing or its server address no longer matches a local
 * address. Every write replaces a whole file, so keys not modelled here are rewritten with their
 * fixed values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace Settings_Fenriro
{
    /// <summary>
    /// Holds only the nested AppSettings class and has no members of its own.
    /// </summary>
    public class ConfigManager
    {
        /// <summary>
        /// The instance's properties are the state that load, save and restore share. Every path
        /// except the one passed in is hard-coded relative to the working directory.
        /// </summary>
        public class AppSettings
        {
            public string ServerIp { get; set; }
            public string StreamURI { get; set; }
            /// <summary>
            /// Width and height are kept as strings: the main file gets them verbatim, while
            /// SaveToFile parses copies of them for the RTSP file.
            /// </summary>
            public string ScreenWidth { get; set; }
            public string ScreenHeight { get; set; }
            /// <summary>
            /// Compared exactly with "H265" on save. Any other value, including null or "h265",
            /// selects the H.264 block but is still written as the encoding text.
            /// </summary>
            public string Encoder { get; set; }
            /// <summary>
            /// Goes to bitrate_limit in the main profile and to the bitrate of the main RTSP file,
            /// whose own comment gives the unit as kbit/s.
            /// </summary>
            public int Bitrate { get; set; }
            public string Login { get; set; }
            /// <summary>
            /// Written as plain element text into both the main file and the main RTSP file.
            /// </summary>
            public string Password { get; set; }
            public int Framerate { get; set; }
            /// <summary>
            /// Written to information/Model; LoadFromFile substitutes "Unknown" when that element
            /// is absent.
            /// </summary>
            public string Model { get; set; }
            public void LoadFromFile(string filePath)
            {
                // Throws if the file is missing or is not well-formed XML, and in that case no
                // property is assigned, so earlier values remain.
                XElement config = XElement.Load(filePath);

                // Only a direct child of the root is matched here, whereas the lines below search
                // the whole tree.
                ServerIp = config.Element("server_ip")?.Value;

                // Descendants yields matches in document order, so these lines take values from
                // the first profile, which is the one built from the properties; the second
                // profile's fixed 10 and 256 are never read. A missing element becomes "0", but a
                // present non-numeric value makes int.Parse throw, with the properties assigned
                // before it already updated.
                Framerate = int.Parse(config.Descendants("framerate").FirstOrDefault()?.Value ?? "0");
                Bitrate = int.Parse(config.Descendants("bitrate_limit").FirstOrDefault()?.Value ?? "0");
                StreamURI = config.Descendants("stream_uri").FirstOrDefault()?.Value;
                // The first width in the document is inside the first profile's video_source, not
                // its video_encoder. Both are written from the same property, so they agree after
                // a SaveToFile.
                ScreenWidth = config.Descendants("width").FirstOrDefault()?.Value;
                ScreenHeight = config.Descendants("height").FirstOrDefault()?.Value;
                Encoder = config.Descendants("encoding").FirstOrDefault()?.Value;
                Login = config.Descendants("username").FirstOrDefault()?.Value;
                Password = config.Descendants("password").FirstOrDefault()?.Value;
                // Unlike the other string fields, a missing Model gets a text fallback instead of
                // null.
                Model = config.Descendants("Model").FirstOrDefault()?.Value ?? "Unknown";
            }

            /// <summary>
            /// Writes the main file at filePath first, then the two RTSP files; if the first write
            /// throws, the RTSP files keep their previous contents.
            /// </summary>
            public void SaveToFile(string filePath)
            {
                XElement videoEncoder;
                // Case-sensitive: only the exact text "H265" produces an h265 child with
                // h265_profile.
                if (Encoder == "H265")
                {
                    videoEncoder = new XElement("video_encoder",
                                    new XElement("width", ScreenWidth),
                                    new XElement("height", ScreenHeight),
                                    new XElement("quality", 20),
                                    new XElement("session_timeout", 60),
                                    new XElement("framerate", Framerate),
                                    new XElement("encoding_interval", 1),
                                    new XElement("bitrate_limit", Bitrate),
                                    new XElement("encoding", Encoder),
                                    new XElement("h265",
                                        new XElement("gov_length", 15),
                                        new XElement("h265_profile", "Main")
                                    )
                                );
                }
                else
                {
                    videoEncoder = new XElement("video_encoder",
                                    new XElement("width", ScreenWidth),
                                    new XElement("height", ScreenHeight),
                                    new XElement("quality", 20),
                                    new XElement("session_timeout", 60),
                                    new XElement("framerate", Framerate),
                                    new XElement("encoding_interval", 1),
                                    new XElement("bitrate_limit", Bitrate),
                                    new XElement("encoding", Encoder),
                                    new XElement("h264",
                                        new XElement("gov_length", 15),
                                        new XElement("h264_profile", "Main")
                                    )
                                );
                }

                // Main profile: its encoder follows the properties, and its URI has no port,
                // matching the 554 given to the main RTSP file below.
                XElement firstProfile = new XElement("profile",
                    new XElement("video_source",
                        new XElement("width", ScreenWidth),
                        new XElement("height", ScreenHeight)
                    ),
                        videoEncoder,
                    new XElement("stream_uri", new XAttribute("append_params", 1), $"rtsp://{ ServerIp }/screenlive")
                );

                // Sub-stream profile: everything except the video_source size and the address is
                // fixed. These values mirror the sub/config.xml written at the end, including port
                // 8554 in the URI.
                XElement secondProfile = new XElement("profile",
                    new XElement("video_source",
                        new XElement("width", ScreenWidth),
                        new XElement("height", ScreenHeight)
                    ),
                    new XElement("video_encoder",
                        new XElement("width", "704"),
                        new XElement("height", "576"),
                        new XElement("quality", 20),
                        new XElement("session_timeout", 60),
                        new XElement("framerate", 10),
                        new XElement("encoding_interval", 2),
                        new XElement("bitrate_limit", 256),
                        new XElement("encoding", "H264"),
                        new XElement("h264",
                            new XElement("gov_length", 15),
                            new XElement("h264_profile", "Main")
                        )
                    ),
                    new XElement("stream_uri", new XAttribute("append_params", 1), $"rtsp://{ ServerIp }:8554/screenlive")
                );

                // Создаём структуру XML с указанными структурами
                XElement configElement = new XElement("config",
                    new XElement("server_ip", ServerIp),
                    new XElement("http_enable", 1),
                    new XElement("http_port", 10000),
                    new XElement("https_enable", 0),
                    new XElement("https_port", 8443),
                    new XElement("cert_file", "ssl.ca"),
                    new XElement("key_file", "ssl.key"),
                    new XElement("http_max_users", 16),
                    new XElement("need_auth", 1),
                    new XElement("log_enable", 0),
                    new XElement("log_level", 1),   // 0=silence 1=error, 2=normal, 3=debug

                    new XElement("information", // device information / for ONVIF Device Management
                        new XElement("Manufacturer", "FENRIRO"),
                        new XElement("Model", Model),
                        new XElement("FirmwareVersion", "2.4"),
                        new XElement("SerialNumber", "help@support.example"),
                        new XElement("HardwareId", "2.1")
                    ),
                    new XElement("user",
                        new XElement("username", Login),
                        new XElement("password", Password),
                        new XElement("userlevel", "Administrator")
                    ),

                    firstProfile,
                    secondProfile,


                    new XElement("scope", "onvif://www.onvif.org/location/country/Kazakhstan,Taraz"),
                    new XElement("scope", "onvif://www.onvif.org/name/IP-Camera"),
                    new XElement("scope", "onvif://www.onvif.org/hardware/HI3518C"),
                    new XElement("event",   // for ONVIF Event service
                        new XElement("renew_interval", 60), // subscription termination expecting time
                        new XElement("simulate_enable", "0")    // send simulated event notify
                    )
                );

                // UTF-8 without a byte-order mark, tab indentation and an XML declaration; every
                // file written in this class uses the same settings.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "\t",
                    NewLineOnAttributes = false,
                    OmitXmlDeclaration = false,
                    Encoding = new UTF8Encoding(false)
                };
                // XmlWriter.Create overwrites an existing file and throws if the target folder
                // does not exist; disposing the writer flushes it to disk.
                using (XmlWriter writer = XmlWriter.Create(filePath, settings))
                {
                    configElement.Save(writer);
                }


                // TryParse leaves 0 on failure, so a null or non-numeric size falls through to the
                // defaults below.
                int.TryParse(ScreenWidth, out int screenWidth);
                int.TryParse(ScreenHeight, out int screenHeight);

                // Example: ScreenWidth "abc" parses to 0 and becomes 1920, and "-5" also becomes
                // 1920, while the main file still holds the original text.
                screenWidth = screenWidth > 0 ? screenWidth : 1920;
                screenHeight = screenHeight > 0 ? screenHeight : 1080;
                // The main RTSP stream on port 554 takes the edited credentials, codec, size,
                // framerate and bitrate.
                SaveRTSPConfig("rtsp/config.xml", ServerIp, 554, Login, Password, Encoder, screenWidth, screenHeight, Framerate, Bitrate);
                // The sub-stream file is regenerated with fixed video values but the current
                // address and credentials.
                SaveRTSPConfig("sub/config.xml", ServerIp, 8554, Login, Password, "H264", 704, 576, 10, 256);
            }
            /// <summary>
            /// Writes factory values to all three files, then loads the main config back, so
            /// that every property holds the defaults that are now on disk.
            /// </summary>
            public void RestoreDefaults(string filePath)
            {
                // Takes the first local address reported; if none is found, loopback is used so
                // the generated URIs still contain a host.
                ServerIp = HardwareInfo.GetLocalIPAddresses().FirstOrDefault() ?? "127.0.0.1";

                // Falls back when the hardware query returns text that is not an integer; the
                // range check below also replaces zero or negative results.
                if (!int.TryParse(HardwareInfo.GetScreenWidth(), out int screenWidth))
                {
                    screenWidth = 1920;
                }

                if (!int.TryParse(HardwareInfo.GetScreenHeight(), out int screenHeight))
                {
                    screenHeight = 1080;
                }
                // Example: a query result of "0" parses successfully but still becomes 1920 here.
                screenWidth = screenWidth > 0 ? screenWidth : 1920;
                screenHeight = screenHeight > 0 ? screenHeight : 1080;
                // The RTSP files are written before the main file, so if the main write fails they
                // already hold the defaults.
                SaveRTSPConfig("rtsp/config.xml", ServerIp, 554, "admin", "admin", "H264", screenWidth, screenHeight, 25, 256);
                SaveRTSPConfig("sub/config.xml", ServerIp, 8554, "admin", "admin", "H264", 704, 576, 10, 256);

                // Unlike the RTSP files, the profiles embed whatever text the screen queries
                // return, unparsed and re-queried for each element. LoadFromFile later reads that
                // raw text back into ScreenWidth and ScreenHeight.
                XElement firstProfile = new XElement("profile",
                    new XElement("video_source",
                        new XElement("width", HardwareInfo.GetScreenWidth()),
                        new XElement("height", HardwareInfo.GetScreenHeight())
                    ),
                    new XElement("video_encoder",
                        new XElement("width", HardwareInfo.GetScreenWidth()),
                        new XElement("height", HardwareInfo.GetScreenHeight()),
                        new XElement("quality", 20),
                        new XElement("session_timeout", 60),
                        new XElement("framerate", 25),
                        new XElement("encoding_interval", 1),
                        new XElement("bitrate_limit", 256),
                        new XElement("encoding", "H264"),
                        new XElement("h264",
                            new XElement("gov_length", 15),
                            new XElement("h264_profile", "Main")
                        )
                    ),
                    new XElement("stream_uri", new XAttribute("append_params", 1), $"rtsp://{ ServerIp }/screenlive")
                );

                // Same fixed sub-stream profile as in SaveToFile, so a save right after a restore
                // reproduces it unchanged.
                XElement secondProfile = new XElement("profile",
                    new XElement("video_source",
                        new XElement("width", HardwareInfo.GetScreenWidth()),
                        new XElement("height", HardwareInfo.GetScreenHeight())
                    ),
                    new XElement("video_encoder",
                        new XElement("width", "704"),
                        new XElement("height", "576"),
                        new XElement("quality", 20),
                        new XElement("session_timeout", 60),
                        new XElement("framerate", 10),
                        new XElement("encoding_interval", 2),
                        new XElement("bitrate_limit", 256),
                        new XElement("encoding", "H264"),
                        new XElement("h264",
                            new XElement("gov_length", 15),
                            new XElement("h264_profile", "Main")
                        )
                    ),
                    new XElement("stream_uri", new XAttribute("append_params", 1), $"rtsp://{ ServerIp }:8554/screenlive")
                );

                // Создаём структуру XML с указанными структурами
                XElement configElement = new XElement("config",
                    new XElement("server_ip", ServerIp),
                    new XElement("http_enable", 1),
                    new XElement("http_port", 10000),
                    new XElement("https_enable", 0),
                    new XElement("https_port", 8443),
                    new XElement("cert_file", "ssl.ca"),
                    new XElement("key_file", "ssl.key"),
                    new XElement("http_max_users", 16),
                    new XElement("need_auth", 1),
                    new XElement("log_enable", 0),
                    new XElement("log_level", 1),   // 0=silence 1=error, 2=normal, 3=debug

                    new XElement("information", // device information / for ONVIF Device Management
                        new XElement("Manufacturer", "FENRIRO"),
                        new XElement("Model", "Fenriro"),
                        new XElement("FirmwareVersion", "2.4"),
                        new XElement("SerialNumber", "help@support.example"),
                        new XElement("HardwareId", "2.1")
                    ),
                    new XElement("user",
                        new XElement("username", "admin"),
                        new XElement("password", "admin"),
                        new XElement("userlevel", "Administrator")
                    ),

                    firstProfile,
                    secondProfile,

                   

                    new XElement("scope", "onvif://www.onvif.org/location/country/Kazakhstan,Taraz"),
                    new XElement("scope", "onvif://www.onvif.org/name/IP-Camera"),
                    new XElement("scope", "onvif://www.onvif.org/hardware/HI3518C"),
                    new XElement("event",   // for ONVIF Event service
                        new XElement("renew_interval", 60), // subscription termination expecting time
                        new XElement("simulate_enable", "0")    // send simulated event notify
                    )
                );


                // Uses the same writer settings as SaveToFile, so restored and saved files differ
                // only in content.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "\t",
                    NewLineOnAttributes = false,
                    OmitXmlDeclaration = false,
                    Encoding = new UTF8Encoding(false)
                };
                // The target folder must already exist; on failure, the RTSP files have been reset
                // but the properties have not.
                using (XmlWriter writer = XmlWriter.Create(filePath, settings))
                {
                    configElement.Save(writer);
                }
                // Reloading sets every property from what was just written, including Login
                // "admin", Model "Fenriro" and the raw screen-size text.
                LoadFromFile(filePath);
            }

            /// <summary>
            /// Loads onvif/config.xml, then falls back to defaults if the saved address is
            /// unusable. A missing file, as on the first start, is written with the defaults; a
            /// malformed one makes LoadFromFile throw before any defaults are written.
            /// </summary>
            public void CreateConfig()
            {
                // The relative path resolves against the current working directory, not the
                // executable's folder.
                if (!File.Exists(@"onvif/config.xml"))
                {
                    RestoreDefaults(@"onvif/config.xml");
                    return;
                }
                // A malformed or non-numeric file throws here, and the address check below is
                // never reached.
                LoadFromFile(@"onvif/config.xml");
                // If the machine's addresses changed since the last save, the whole file is reset,
                // including credentials and encoder settings, not just the address.
                if (string.IsNullOrEmpty(ServerIp) || !HardwareInfo.GetLocalIPAddresses().Contains(ServerIp))
                {
                    // Afterwards the properties hold the defaults, because RestoreDefaults reloads
                    // the file it wrote.
                    RestoreDefaults(@"onvif/config.xml");
                }
            }


            /// <summary>
            /// Writes one RTSP server config. Only the address, port, credentials and video block
            /// vary between callers; the rest is fixed. Every caller passes either sizes already
            /// forced positive or fixed constants.
            /// </summary>
            private void SaveRTSPConfig(string filePath, string serverIp, int serverPort, string username, string password, string encoder, int width, int height, int framerate, int bitrate)
            {


                // The stream path is always screenlive, which matches the path in the stream_uri
                // values of the main file.
                XElement config = new XElement("config",
                    new XElement("serverip", serverIp),        // IP-адрес RTSP-сервера
                    new XElement("serverport", serverPort),       // Порт сервера (обычно 554 для RTSP)
                    new XElement("loop_nums", -1), // 0 = неограниченное количество циклов или конкретное число
                    new XElement("multicast", 0),    // 0 = только Unicast, 1= включить мультикаст
                    new XElement("metadata", 1),     // 0 = отключено, 1 = включено
                    new XElement("udp_base_port", 22000),

                    new XElement("rtsp_over_http", 1), // enable RTSP over HTTP
                    new XElement("http_port", 80),      // HTTP port for RTSP

                    new XElement("rtsp_over_https", 0), // enable RTSP over HTTPS
                    new XElement("https_port", 443), // HTTPS port for RTSP

                    new XElement("cert_file", "ssl.ca"),  // SSL certificate file with path
                    new XElement("key_file", "ssl.key"),  // SSL key file with path

                    new XElement("need_auth", 1),       // Требуется ли авторизация
                    new XElement("log_enable", 0),     // Включить логи
                    new XElement("log_level", 1),          // 0=silence, 1=error, 2=normal, 3=debug
                    new XElement("user",
                        new XElement("username", username),
                        new XElement("password", password)
                    ),

                    new XElement("output",
                        new XElement("url", "screenlive"), // URL потока
                        new XElement("video",
                            new XElement("codec", encoder), // Кодек
                            new XElement("width", width),     // Ширина видео
                            new XElement("height", height),    // Высота видео
                            new XElement("framerate", framerate), // Частота кадров
                            new XElement("bitrate", bitrate)   // Битрейт (kbit/s)
                        )
                    )
                );

                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Indent = true,
                    IndentChars = "\t",
                    NewLineOnAttributes = false,
                    OmitXmlDeclaration = false,
                    Encoding = new UTF8Encoding(false)
                };
                // Overwrites any existing file; the rtsp or sub folder must already exist, or this
                // throws and the properties stay as they were.
                using (XmlWriter writer = XmlWriter.Create(filePath, settings))
                {
                    config.Save(writer);
                }

            }
        }
    }
}
