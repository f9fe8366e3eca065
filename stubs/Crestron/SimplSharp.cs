// Stand-in for the Crestron host SDK's Crestron.SimplSharp namespace: only the members that the driver
// calls. Logs go to the console; the MAC address is read from this machine's network interfaces.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    /// <summary>The control system's error log; here the console.</summary>
    public static class ErrorLog
    {
        public static void Error(string message) { Console.WriteLine("Error: " + message); }
        public static void Warn(string message) { Console.WriteLine("Warning: " + message); }
        public static void Notice(string message) { Console.WriteLine("Notice: " + message); }
        public static void Exception(string message, Exception ex) { Console.WriteLine("Exception: " + message + " " + ex); }
    }

    /// <summary>The control system's console.</summary>
    public static class CrestronConsole
    {
        public static void PrintLine(string message) { Console.WriteLine(message); }

        /// <summary>There is no control system here: nothing answers, and the reply stays empty.</summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            response = string.Empty;
            return false;
        }
    }

    /// <summary>The control system's network settings, read from this machine's interfaces.</summary>
    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>The MAC address of the first non-loopback interface that has one, as xx:xx:xx:xx:xx:xx.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            byte[] mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .Where(b => b.Length == 6 && b.Any(x => x != 0))
                .Skip(adapter).FirstOrDefault();
            return mac == null ? string.Empty : string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }
}
