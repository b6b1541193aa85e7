/*
 * Walks a firmware image, made of address-tagged binary sections, in fixed-size chunks for
 * programming. A FirmwareUpdater is built from ready sections or from Intel HEX bytes parsed by
 * IntelHexParser, and then GetNext is called repeatedly. It hands out each section's data from
 * that section's start address, moves to the next section when one is used up, and returns a null
 * DataToProgram once all are done. GetProgress reports the share of bytes handed out so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalmeTo
{
    public class FirmwareUpdater
    {
        /// <summary>
        /// When no sections are given, this stays as the empty list, so GetNext returns the end
        /// marker at once and GetProgress reports 100.
        /// </summary>
        public List<BinarySection> BinarySectionList = new List<BinarySection>();
        public int CurrentSectionIdx;
        public int CurrentDataIdx;
        public UInt32 CurrentAddrToProgram;
        /// <summary>
        /// The sum of every section's section_size. TotalBytesProgrammed instead adds the lengths
        /// of the data actually handed out, and GetProgress compares the two.
        /// </summary>
        private UInt32 TotalBytesToProgram;
        private UInt32 TotalBytesProgrammed;

        public FirmwareUpdater(List<BinarySection> FirmwareSections)
        {
            if (FirmwareSections.Count > 0)
            {
                this.BinarySectionList = FirmwareSections;
                this.CurrentAddrToProgram = BinarySectionList[0].section_start_address;
                this.CurrentSectionIdx = 0;
                this.CurrentDataIdx = 0;
                this.TotalBytesToProgram = 0;

                foreach (BinarySection section in BinarySectionList)
                {
                    TotalBytesToProgram += section.section_size;
                }
            }
            else
            {
                Console.WriteLine("FirmwareSections object passed to FirmwareUpdater has 0 sections");
            }
        }

        public FirmwareUpdater(byte[] data)
        {
            IntelHexParser parser = new IntelHexParser(data);

            if (parser.BinarySectionList.Count > 0)
            {
                this.BinarySectionList = parser.BinarySectionList;
                this.CurrentAddrToProgram = BinarySectionList[0].section_start_address;
                this.CurrentSectionIdx = 0;
                this.CurrentDataIdx = 0;
                this.TotalBytesToProgram = 0;

                foreach (BinarySection section in BinarySectionList)
                {
                    TotalBytesToProgram += section.section_size;
                }
            }
            else
            {
                Console.WriteLine("FirmwareSections object passed to FirmwareUpdater has 0 sections");
            }
        }

        /// <summary>
        /// True when every byte is 0xFF, the erased state of NOR flash, and also for an empty
        /// block.
        /// </summary>
        private bool DataBlockIsEmpty(List<byte> dataBlock)
        {
            for (int i = 0; i < dataBlock.Count; i++)
            {
                if (dataBlock[i] != 0xFF)
                {
                    return false;
                }
            }
            return true;
        }

        public UInt32 GetProgress()
        {
            // Rounded to the nearest whole percent; for example, 255 of 1000 gives 26. With nothing
            // to program, nothing is left, which gives 100.
            if (TotalBytesToProgram == 0)
            {
                return 100;
            }
            return (UInt32)Math.Round((double)TotalBytesProgrammed * 100 / TotalBytesToProgram);
        }

        /// <summary>
        /// Each call takes up to NumBytes from the current section. A 300-byte section with
        /// NumBytes 128 yields 128, 128 and then 44 bytes, at start, start + 128 and start + 256,
        /// and the next call begins at the next section's start address.
        /// </summary>
        public ProgramDataStruct GetNext(int NumBytes, bool SkipEmptyBlocks)
        {
            ProgramDataStruct returnVal = new ProgramDataStruct();
            bool loop = true;

            while (loop)
            {
                returnVal = new ProgramDataStruct();

                if (CurrentSectionIdx < BinarySectionList.Count)
                {
                    returnVal.FlashAddrToProgram = CurrentAddrToProgram;

                    // Normal get NumBytes
                    if (BinarySectionList[CurrentSectionIdx].data.Count >= (CurrentDataIdx + NumBytes))
                    {
                        returnVal.DataToProgram = BinarySectionList[CurrentSectionIdx].data.GetRange(CurrentDataIdx, NumBytes);
                    }
                    // Reached section boundary
                    else if (BinarySectionList[CurrentSectionIdx].data.Count > CurrentDataIdx)
                    {
                        returnVal.DataToProgram = BinarySectionList[CurrentSectionIdx].data.GetRange(CurrentDataIdx, BinarySectionList[CurrentSectionIdx].data.Count - CurrentDataIdx);
                    }

                    CurrentDataIdx += returnVal.DataToProgram.Count;
                    CurrentAddrToProgram += ((uint)returnVal.DataToProgram.Count);
                    TotalBytesProgrammed += (uint)returnVal.DataToProgram.Count;

                    // Move to next section
                    if (CurrentDataIdx >= BinarySectionList[CurrentSectionIdx].data.Count)
                    {
                        CurrentSectionIdx++;

                        if (CurrentSectionIdx < BinarySectionList.Count)
                        {
                            CurrentAddrToProgram = BinarySectionList[CurrentSectionIdx].section_start_address;
                        }

                        CurrentDataIdx = 0;
                    }

                    // With SkipEmptyBlocks, all-0xFF chunks are passed over, but they still
                    // advance the address and count as programmed, so progress can still reach
                    // 100. If the last chunks are all empty, the call returns the null end marker.
                    if (SkipEmptyBlocks)
                    {
                        loop = DataBlockIsEmpty(returnVal.DataToProgram);
                    }
                    else
                    {
                        loop = false;
                    }
                }
                else
                {
                    // A null DataToProgram is the end marker, and FlashAddrToProgram is left at 0
                    // in that case.
                    returnVal.DataToProgram = null;
                    loop = false;
                }
            }

            return returnVal;
        }
        public struct ProgramDataStruct
        {
            public UInt32 FlashAddrToProgram;
            public List<byte> DataToProgram;
        };
    }
}
