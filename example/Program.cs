using System;
using System.IO;
using Settings_Fenriro;

namespace Example
{
    /// <summary>
    /// A caller's part: start the settings in a folder where the ONVIF and RTSP servers read
    /// their configs, and save new values when they are given.
    /// Usage: Example.exe folder [login password encoder width height framerate bitrate]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Directory.SetCurrentDirectory(args[0]);
            foreach (string folder in new[] { "onvif", "rtsp", "sub" })
            {
                Directory.CreateDirectory(folder);
            }

            ConfigManager.AppSettings settings = new ConfigManager.AppSettings();
            settings.CreateConfig();
            Print(settings);

            if (args.Length == 8)
            {
                settings.Login = args[1];
                settings.Password = args[2];
                settings.Encoder = args[3];
                settings.ScreenWidth = args[4];
                settings.ScreenHeight = args[5];
                settings.Framerate = int.Parse(args[6]);
                settings.Bitrate = int.Parse(args[7]);
                settings.SaveToFile("onvif/config.xml");
                settings.LoadFromFile("onvif/config.xml");
                Print(settings);
            }
        }

        private static void Print(ConfigManager.AppSettings settings)
        {
            Console.WriteLine($"{settings.ServerIp} {settings.StreamURI} {settings.Login}/{settings.Password} {settings.Encoder} " +
                $"{settings.ScreenWidth}x{settings.ScreenHeight} {settings.Framerate} fps {settings.Bitrate} kbit/s {settings.Model}");
        }
    }
}
