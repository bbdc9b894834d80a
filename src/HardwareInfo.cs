using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Settings_Fenriro
{
    /// <summary>
    /// This machine's local addresses and screen size, which the defaults and the address check
    /// in ConfigManager.AppSettings are built from.
    /// </summary>
    public static class HardwareInfo
    {
        /// <summary>
        /// The IPv4 addresses of the network interfaces that are up, loopback left out, in the
        /// order the system lists them. Empty when there is none.
        /// </summary>
        public static string[] GetLocalIPAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.OperationalStatus == OperationalStatus.Up)
                .SelectMany(adapter => adapter.GetIPProperties().UnicastAddresses)
                .Select(unicast => unicast.Address)
                .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
                .Select(address => address.ToString())
                .ToArray();
        }

        /// <summary>
        /// The primary screen's width in pixels.
        /// </summary>
        public static string GetScreenWidth()
        {
            return Screen.PrimaryScreen.Bounds.Width.ToString();
        }

        /// <summary>
        /// The primary screen's height in pixels.
        /// </summary>
        public static string GetScreenHeight()
        {
            return Screen.PrimaryScreen.Bounds.Height.ToString();
        }
    }
}
