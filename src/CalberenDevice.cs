/*
 * Describes one connected device: its identity strings, USB IDs and open serial or HID port, plus
 * version and Dante details that other code fills in after creation. The constructor derives the
 * MCU type from the vendor and product IDs. It derives the generation and product type from the
 * exact product name string.
 */
using System;
using Mighty.HID;
using System.IO.Ports;

namespace DalmeTo {
    public class CalberenDevice
    {
        public enum COMM_IF_TYPE: byte
        {
            COM = 1,
            HID
        }

        public string ProductName { get; private set; }
        public string Manufacturer { get; private set; }
        public string SerialNumber { get; private set; }
        public COMM_IF_TYPE InterfaceType { get; private set; }
        public Int16 Vid { get; private set; }
        public Int16 Pid { get; private set; }
        public string Path { get; private set; }
        public GENERATION Generation { get; private set; }
        public PRODUCT_TYPE ProductType { get; private set; }
        public MCU_TYPE McuType { get; private set; }
        public Version McuFwVersion { get; set; }
        public Version RtxFwVersion { get; set; }
        public SerialPort ComPort { get; set; }
        public HIDDev HidPort { get; set; }
        /// <summary>
        /// A public field rather than a property, so collectors write into its nested objects
        /// directly.
        /// </summary>
        public DanteDeviceInfo danteDeviceInfo;

        /// <summary>
        /// The version and Dante objects are created empty here so that later queries can write
        /// their fields in place instead of replacing them.
        /// </summary>
        public CalberenDevice(string productName, string manufacturer, COMM_IF_TYPE interfaceType, string serial, string path, short vid, short pid, SerialPort comPort, HIDDev hidPort)
        {
            McuFwVersion = new Version();
            RtxFwVersion = new Version();
            danteDeviceInfo = new DanteDeviceInfo();
            ProductName = productName;
            Manufacturer = manufacturer;
            InterfaceType = interfaceType;
            SerialNumber = serial;
            Path = path;
            Vid = vid;
            Pid = pid;
            ComPort = comPort;
            HidPort = hidPort;
            // Only this one vendor and product ID pair maps to NXP; every other pair, including
            // zeros, is treated as STM.
            if ((Vid == 0x1fc9) && (Pid == 0xa4)) McuType = MCU_TYPE.NXP;
            else McuType = MCU_TYPE.STM;

            // Names must match exactly, case included; any other name sets ProductType to
            // UNDEFINED and leaves Generation at its default value.
            if (productName == "Calberen Cube")
            {
                Generation = GENERATION.GEN1;
                ProductType = PRODUCT_TYPE.CUBE;
            }
            else if (productName == "Calberen Cube CBPLTX003")
            {
                Generation = GENERATION.GEN2;
                ProductType = PRODUCT_TYPE.CUBE;
            }
            else if (productName == "Calberen Clip")
            {
                Generation = GENERATION.GEN1;
                ProductType = PRODUCT_TYPE.CLIP;
            }
            else if (productName == "Calberen Clip CBPLCL002")
            {
                Generation = GENERATION.GEN2;
                ProductType = PRODUCT_TYPE.CLIP;
            }
            else if (productName == "Calberen Hub")
            {
                Generation = GENERATION.GEN1;
                ProductType = PRODUCT_TYPE.HUB;
            }
            else if (productName == "Calberen Hub DSP")
            {
                Generation = GENERATION.GEN2;
                ProductType = PRODUCT_TYPE.HUB;
            }
            else ProductType = PRODUCT_TYPE.UNDEFINED;
        }
    }
}
