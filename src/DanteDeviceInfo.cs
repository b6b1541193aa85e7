/*
 * Holds the Dante module details a device reports, split into a general block and a manufacturer
 * block, each with its own acquired flag. It also records whether the module is present and its
 * channel count. All fields start empty, zero or false until a query fills them in.
 */
using System;

namespace DalmeTo
{
    public class DanteDeviceInfo
    {
        public class GeneralInfo
        {
            /// <summary>
            /// Allocated as 8 bytes up front because the parser copies exactly 8 bytes into this
            /// array in place.
            /// </summary>
            public byte[] modelId;
            public UInt32 softwareVersion;
            public UInt32 softwareBuild;
            public UInt32 firmwareVersion;
            public UInt32 firmwareBuild;
            public UInt32 bootloaderVersion;
            public UInt32 bootloaderBuild;
            public UInt32 apiVersion;
            public UInt32 capabilityFlags;
            public UInt32 statusFlags;
            public bool acquired;

            public GeneralInfo() { modelId = new byte[8]; softwareVersion = 0; softwareBuild = 0; firmwareVersion = 0; firmwareBuild = 0; bootloaderVersion = 0; bootloaderBuild = 0; apiVersion = 0; capabilityFlags = 0; statusFlags = 0; acquired = false; }
        }
        public class ManufacturerInfo
        {
            public byte[] modelId;
            public byte[] manufacturerId;
            public UInt32 softwareVersion;
            public UInt32 softwareBuild;
            public UInt32 firmwareVersion;
            public UInt32 firmwareBuild;
            public UInt32 capabilityFlags;
            public UInt32 modelVersion;
            public bool acquired;

            public ManufacturerInfo() { modelId = new byte[8]; manufacturerId = new byte[8]; softwareVersion = 0; softwareBuild = 0; firmwareVersion = 0; firmwareBuild = 0; capabilityFlags = 0; modelVersion = 0; acquired = false; }
        }

        /// <summary>
        /// Stays false until a Dante indication arrives, and is cleared again when the device says
        /// the module is not present.
        /// </summary>
        public bool present;
        public GeneralInfo generalInfo;
        public ManufacturerInfo manufacturerInfo;
        /// <summary>
        /// UNDEFINED is the first member, so it is also the default before any model ID is matched.
        /// </summary>
        public enum DANTE_CHANNEL_COUNT: int {UNDEFINED , TWO_CHANNEL, FOUR_CHANNEL};
        public DANTE_CHANNEL_COUNT channelCount;

        public DanteDeviceInfo()
        {
            present = false;
            generalInfo = new GeneralInfo();
            manufacturerInfo = new ManufacturerInfo();
            channelCount = DANTE_CHANNEL_COUNT.UNDEFINED;
        }
    }
}
