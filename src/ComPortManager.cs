using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace com_management
{
    /// <summary>
    /// A serial port of a USB device, as the port combo box shows it.
    /// </summary>
    public class ComPortInfo
    {
        public string PortName { get; set; } = "";

        public override string ToString() => PortName; // Show the port name only in combobox text
    }

    /// <summary>
    /// Finds the serial ports of USB devices through WMI.
    /// </summary>
    public static class ComPortManager
    {
        /// <summary>
        /// The ports of the devices with this vendor and product id, such as "0x2341" and "0x0266".
        /// </summary>
        public static List<ComPortInfo> ListPorts(string vid, string pid)
        {
            // A PnP device id reads "USB\VID_2341&PID_0266\...": the hex digits are matched
            // without the 0x prefix.
            string vidTag = "VID_" + HexDigits(vid);
            string pidTag = "PID_" + HexDigits(pid);
            var ports = new List<ComPortInfo>();

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
            {
                foreach (ManagementObject device in searcher.Get())
                {
                    string pnpId = device["PNPDeviceID"]?.ToString() ?? "";
                    // "(COM7)" in the device's name gives "COM7".
                    Match match = Regex.Match(device["Name"]?.ToString() ?? "", @"\((COM\d+)\)");

                    if (match.Success &&
                        pnpId.Contains(vidTag, StringComparison.OrdinalIgnoreCase) &&
                        pnpId.Contains(pidTag, StringComparison.OrdinalIgnoreCase))
                    {
                        ports.Add(new ComPortInfo { PortName = match.Groups[1].Value });
                    }
                }
            }

            return ports;
        }

        private static string HexDigits(string id)
        {
            return id.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? id.Substring(2) : id;
        }
    }

    /// <summary>
    /// Raises PortsChanged when a device is plugged in or removed.
    /// </summary>
    public class ComPortWatcher
    {
        private ManagementEventWatcher? _watcher;

        /// <summary>
        /// Raised on a WMI thread, not the UI thread.
        /// </summary>
        public event EventHandler? PortsChanged;

        public void Start()
        {
            _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent"));
            _watcher.EventArrived += (s, e) => PortsChanged?.Invoke(this, EventArgs.Empty);
            _watcher.Start();
        }
    }
}
