/*
 * Turns Intel HEX text into a list of address ranges holding the bytes found there. The
 * constructor reads the text line by line and hands each line to ParseRecord, which checks it and
 * splits it into its fields. A data record is placed at the current base address plus its own
 * 16-bit address. When it starts exactly where the current section ends, it extends that section;
 * otherwise it opens a new section. Extended address records change the base address for the
 * records that follow, and the end-of-file record stops the reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DalmeTo
{
    /// <summary>
    /// Reads Intel HEX text into one BinarySection per run of contiguous addresses. A record with a
    /// bad start code, byte count or checksum throws IOException.
    /// </summary>
    public class IntelHexParser
    {
        public List<BinarySection> BinarySectionList = new List<BinarySection>();

        public IntelHexParser(byte[] data)
        {
            uint baseAddress = 0;
            BinarySection section = null;

            // Trim removes the '\r' left by CRLF line endings, so text with either line ending
            // splits into the same records.
            foreach (string rawLine in Encoding.ASCII.GetString(data).Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                IntelHexRecord record = ParseRecord(line);
                switch (record.RecordType)
                {
                    case IntelHexRecord.RecordTypeEnum.Data:
                        {
                            // For example, after an extended linear record with data 08 00 the
                            // base is 0x08000000, and a record at 0x0100 lands at 0x08000100.
                            uint address = baseAddress + (uint)record.Address;
                            // section_end_address is the address after the section's last byte, so
                            // a record that starts there extends the section.
                            if (section == null || section.section_end_address != address)
                            {
                                section = new BinarySection();
                                section.section_start_address = address;
                                section.section_end_address = address;
                                BinarySectionList.Add(section);
                            }
                            section.data.AddRange(record.Bytes);
                            section.section_size += (uint)record.ByteCount;
                            section.section_end_address += (uint)record.ByteCount;
                            break;
                        }
                    case IntelHexRecord.RecordTypeEnum.ExtendedSegmentAddress:
                        // For example, segment 0x1234 gives a base of 0x12340.
                        baseAddress = (uint)((record.Bytes[0] << 8 | record.Bytes[1]) << 4);
                        break;
                    case IntelHexRecord.RecordTypeEnum.ExtendedLinearAddress:
                        baseAddress = (uint)((record.Bytes[0] << 8 | record.Bytes[1]) << 16);
                        break;
                    case IntelHexRecord.RecordTypeEnum.EndOfFile:
                        // Any lines after the end-of-file record are never parsed. Text without
                        // one simply ends when the lines run out.
                        return;
                    default:
                        // Start address records carry no data.
                        break;
                }
            }
        }

        private static IntelHexRecord ParseRecord(string line)
        {
            IntelHexRecord record = new IntelHexRecord();
            record.Assert(r => line[0] == ':', "Illegal line start character");
            // A record of at least 11 characters has a colon plus 10 hex digits: the count, two
            // address bytes, the type and the checksum. An odd length means the colon is followed
            // by whole byte pairs.
            record.Assert(r => line.Length >= 11 && line.Length % 2 == 1 && line.Skip(1).All(Uri.IsHexDigit), "Malformed record");

            byte[] bytes = new byte[(line.Length - 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
            }

            record.ByteCount = bytes[0];
            // ByteCount is stored first because this check reads it from the record. The 5 counts
            // the count, address, type and checksum bytes.
            record.Assert(r => bytes.Length == r.ByteCount + 5, "Byte count does not match the record length");
            record.Address = bytes[1] << 8 | bytes[2];
            record.RecordType = (IntelHexRecord.RecordTypeEnum)bytes[3];
            record.Bytes = bytes.Skip(4).Take(record.ByteCount).ToArray();
            record.CheckSum = bytes[bytes.Length - 1];
            // Every byte, including the checksum, must add up to 0 modulo 256. For example,
            // ":00000001FF" gives 0x00 + 0x00 + 0x00 + 0x01 + 0xFF = 0x100.
            record.Assert(r => (bytes.Sum(b => b) & 0xFF) == 0, "Checksum incorrect");
            return record;
        }
    }
}
