// Stand-in for the MightyHID library (namespace Mighty.HID), which lists and opens USB HID devices
// and moves 64-byte reports. Its devices are the hub stand-ins of HubStandIn.cs.
using System.IO;
using System.Linq;
using Stubs;

namespace Mighty.HID
{
    public class HIDInfo
    {
        public HIDInfo(string product, string serial, string manufacturer, string path, short vid, short pid)
        {
            Product = product;
            SerialNumber = serial;
            Manufacturer = manufacturer;
            Path = path;
            Vid = vid;
            Pid = pid;
        }

        public string Product { get; }
        public string SerialNumber { get; }
        public string Manufacturer { get; }
        public string Path { get; }
        public short Vid { get; }
        public short Pid { get; }
    }

    public static class HIDBrowse
    {
        public static HIDInfo[] Browse()
        {
            return HubStandIn.Plugged.Select(hub => hub.Info).ToArray();
        }
    }

    public class HIDDev
    {
        private HubStandIn.Connection connection;

        public bool Open(HIDInfo info)
        {
            connection = HubStandIn.Connect(info.Path);
            return connection != null;
        }

        public void Write(byte[] report)
        {
            Connected().Write(report);
        }

        /// <summary>
        /// Blocks for the device's next report; throws once the device is closed or gone.
        /// </summary>
        public void Read(byte[] report)
        {
            Connected().Read(report);
        }

        public void Close()
        {
            connection?.Close();
        }

        private HubStandIn.Connection Connected()
        {
            return connection ?? throw new IOException("HID device is not open");
        }
    }
}
