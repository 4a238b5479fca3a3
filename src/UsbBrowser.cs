using System.Linq;
using System.Management;

namespace uBolometerDLL
{
    /// <summary>
    /// Looks USB serial devices up through WMI, which exists on Windows only.
    /// </summary>
    internal static class UsbBrowser
    {
        /// <summary>
        /// The PnP entries of the virtual COM port whose DeviceID holds the serial number. Their
        /// Name reads like "USB Serial Port (COM7)". Null when none match.
        /// </summary>
        public static ManagementObject[] GetUsbDevices(string serialNumber)
        {
            using (var usbDeviceSearcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_PnPEntity where DeviceID Like ""%" + serialNumber + @"%"" and Name Like ""%(COM%"""))
            {
                var devices = usbDeviceSearcher.Get().Cast<ManagementObject>().ToArray();
                return devices.Length > 0 ? devices : null;
            }
        }
    }
}
