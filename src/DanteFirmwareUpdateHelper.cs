/*
 * Serves a Dante firmware image as fixed 128-byte XMODEM data blocks, padding the last block with
 * 0x1a bytes, and reports how far through the image it has got. The constructor takes the data and
 * its version from a Firmware_File, and GetNext advances the shared CurrentFwDataIdx cursor.
 * GetProgress compares that cursor with the size.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalmeTo
{
    public class DanteFirmwareUpdateHelper
    {
        public enum DanteFwFileType:int { DANTE_FW_FULL, DANTE_FW_CONFIG};
        public enum DanteFwUpdateStatus:int {XMODEM_FW_UPDATE_STARTED, XMODEM_FW_UPDATE_IN_PROGRESS, XMODEM_FW_UPDATE_FAILED, XMODEM_FW_UPDATE_COMPLETED};


        public DanteFirmwareUpdateHelper(Firmware_File file)
        {
            File = file;
            FileFwVersion = new Version(File.Header.Major_Version, File.Header.Minor_Version, File.Header.Bug_Fix_Version, File.Header.Build_Version, true);
            // When the file has no data, FwBytes stays an empty list and FwSizeInBytes stays 0, so
            // GetNext returns null and GetProgress reports 100.
            if ((File.Data != null) && (File.Data.Count > 0))
            {
                FwBytes = File.Data;
                FwSizeInBytes = (UInt32)File.Data.Count;
                CurrentFwDataIdx = 0;
            }
            else
            {
                Console.WriteLine("Incomplete DANTE full firmware");
            }
        }

        private const Int32 Xmodem_Data_Block_Size = 128;
        /// <summary>
        /// A 300-byte image yields blocks with 128, 128 and 44 real bytes, the last filled out with
        /// 84 padding bytes, and every call after that returns null. With no data at all, the first
        /// call returns null.
        /// </summary>
        public byte[] GetNext()
        {
            byte[] NextData = Enumerable.Repeat((byte)0x1a, Xmodem_Data_Block_Size).ToArray();
            List<byte> CurrentData = new List<byte>();

            int totalSize = FwBytes.Count;
            int currentIdx = CurrentFwDataIdx;

            if (totalSize >= (currentIdx + Xmodem_Data_Block_Size))
            {
                CurrentData = FwBytes.GetRange(currentIdx, Xmodem_Data_Block_Size);
                Array.Copy(CurrentData.ToArray(), 0, NextData, 0, Xmodem_Data_Block_Size);
                currentIdx += Xmodem_Data_Block_Size;
            }
            else if (totalSize > currentIdx)
            {
                CurrentData = FwBytes.GetRange(currentIdx, (totalSize - currentIdx));
                Array.Copy(CurrentData.ToArray(), 0, NextData, 0, CurrentData.Count);
                currentIdx += (totalSize - currentIdx);
            }
            else
            {
                NextData = null;
            }

            CurrentFwDataIdx = currentIdx;
            return NextData;
        }

        public int GetProgress()
        {
            // Counts padding as nothing, since CurrentFwDataIdx only moves by real bytes, and
            // rounds to the nearest whole percent. Without data nothing is left to send, which
            // reports 100.
            if (FwSizeInBytes == 0)
            {
                return 100;
            }
            return (int)Math.Round((double)CurrentFwDataIdx * 100 / FwSizeInBytes);
        }

        public int CurrentFwDataIdx = 0;
        public UInt32 FwSizeInBytes = 0;
        public Version FileFwVersion;
        private Firmware_File File;
        private List<byte> FwBytes = new List<byte>();
    }
}
