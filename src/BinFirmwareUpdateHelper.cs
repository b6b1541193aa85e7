/*
 * Walks a raw firmware byte list from front to back in chunks whose size the caller picks. Each
 * chunk comes paired with its byte offset, so the caller can program it at that address. The
 * constructor keeps the list and its size, and GetNext advances the shared CurrentFwDataIdx
 * cursor. GetProgress reads that cursor against the size, so progress only moves as chunks are
 * taken.
 */
using System;
using System.Collections.Generic;

namespace DalmeTo
{
    internal class BinFirmwareUpdateHelper
    {
        public struct ProgramDataStruct
        {
            public UInt32 FlashAddrToProgram;
            public List<byte> DataToProgram;
        };

        public BinFirmwareUpdateHelper(List<byte> FileData)
        {
            if (FileData != null && FileData.Count > 0)
            {
                FwBytes = FileData;
                FwSizeInBytes = FileData.Count;
                CurrentFwDataIdx = 0;
            }
            else
            {
                Console.WriteLine("Bin file data is empty");
            }
        }

        /// <summary>
        /// With 1000 bytes and NumBytes 256, calls return offsets 0, 256, 512 and 768, and the last
        /// chunk holds 232 bytes. A further call returns offset 1000 with DataToProgram left null
        /// and the cursor unchanged.
        /// </summary>
        public ProgramDataStruct GetNext(int NumBytes)
        {
            var data = new ProgramDataStruct();
            int totalSize = FwSizeInBytes;
            int currentIdx = CurrentFwDataIdx;

            data.FlashAddrToProgram = (UInt32)currentIdx;
            if (totalSize >= (currentIdx + NumBytes))
            {
                data.DataToProgram = FwBytes.GetRange(currentIdx, NumBytes);
                currentIdx = currentIdx + NumBytes;
            }
            else if (totalSize > currentIdx)
            {
                data.DataToProgram = FwBytes.GetRange(currentIdx, (totalSize - currentIdx));
                currentIdx = currentIdx + (totalSize - currentIdx);
            }

            CurrentFwDataIdx = currentIdx;
            return data;
        }

        public int GetProgress()
        {
            // Rounded to the nearest whole percent: 994 of 1000 bytes reports 99. Without data
            // nothing is left to send, which reports 100.
            if (FwSizeInBytes == 0)
            {
                return 100;
            }
            return (int)Math.Round((double)CurrentFwDataIdx * 100 / FwSizeInBytes);
        }

        public int CurrentFwDataIdx = 0;
        public int FwSizeInBytes = 0;
        private List<byte> FwBytes = new List<byte>();
    }
}
