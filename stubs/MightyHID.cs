// Stand-in for the MightyHID library (namespace Mighty.HID), which lists and opens USB HID devices
// and moves 64-byte reports. This machine has no such device, so Browse finds none and Open fails.
using System.IO;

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
            return new HIDInfo[0];
        }
    }

    public class HIDDev
    {
        public bool Open(HIDInfo info)
        {
            return false;
        }

        public void Write(byte[] report)
        {
            throw new IOException("HID device is not open");
        }

        public void Read(byte[] report)
        {
            throw new IOException("HID device is not open");
        }

        public void Close()
        {
        }
    }
}
