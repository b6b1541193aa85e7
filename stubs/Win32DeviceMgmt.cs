// Stand-in for the program's Windows device enumeration (SetupAPI) of serial ports. It lists this
// machine's USB serial ports from /sys: the device node as name, the USB product string as
// bus_description, and the vendor and product ids.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalmeTo
{
    public static class Win32DeviceMgmt
    {
        public struct DeviceInfo
        {
            public string name;
            public string bus_description;
            public short VID;
            public short PID;
        }

        public static List<DeviceInfo> GetAllCOMPorts()
        {
            List<DeviceInfo> ports = new List<DeviceInfo>();
            const string usbDevices = "/sys/bus/usb/devices";
            if (!Directory.Exists(usbDevices))
            {
                return ports;
            }

            foreach (string device in Directory.GetDirectories(usbDevices))
            {
                string vendorFile = Path.Combine(device, "idVendor");
                if (!File.Exists(vendorFile))
                {
                    continue;
                }
                string productFile = Path.Combine(device, "product");
                string product = File.Exists(productFile) ? File.ReadAllText(productFile).Trim() : "";
                short vid = (short)Convert.ToUInt16(File.ReadAllText(vendorFile).Trim(), 16);
                short pid = (short)Convert.ToUInt16(File.ReadAllText(Path.Combine(device, "idProduct")).Trim(), 16);

                // A serial port sits in one of the device's interfaces: usb-serial drivers put
                // ttyUSB* there, CDC ACM puts ttyACM* under tty/.
                foreach (string usbInterface in Directory.GetDirectories(device, Path.GetFileName(device) + ":*"))
                {
                    string ttyClass = Path.Combine(usbInterface, "tty");
                    IEnumerable<string> ttys = Directory.GetDirectories(usbInterface, "ttyUSB*");
                    if (Directory.Exists(ttyClass))
                    {
                        ttys = ttys.Concat(Directory.GetDirectories(ttyClass));
                    }
                    foreach (string tty in ttys)
                    {
                        ports.Add(new DeviceInfo { name = "/dev/" + Path.GetFileName(tty), bus_description = product, VID = vid, PID = pid });
                    }
                }
            }
            return ports;
        }
    }
}
