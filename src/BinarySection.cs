/*
 * Holds one block of firmware bytes with start, end and size fields; the constructor zeroes these
 * fields and nothing here derives them from the data.
 */
using System;
using System.Collections.Generic;

namespace DalmeTo
{
    public class BinarySection
    {
        public UInt32 section_start_address;
        public UInt32 section_end_address;
        public UInt32 section_size;
        public List<byte> data;

        public BinarySection()
        {
            section_start_address = 0;
            section_end_address = 0;
            section_size = 0;
            data = new List<byte>();
        }

        /// <summary>
        /// Clamps the request to the end of data: 10 bytes from index 6 in a 12-byte section gives
        /// 6 bytes, and a start at or past the end gives an empty list.
        /// </summary>
        public List<byte> GetDataBytes(int StartIdx, int NumberOfBytes)
        {
            if (data.Count >= (StartIdx + NumberOfBytes))
                return data.GetRange(StartIdx, NumberOfBytes);
            else if (data.Count > StartIdx)
                return data.GetRange(StartIdx, data.Count - StartIdx);
            else
                return new List<byte>();
        }
    }
}
