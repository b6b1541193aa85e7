/*
 * Plain data holder for one Intel HEX record: record type, byte count, load address, data bytes
 * and checksum. The enum values equal the record-type codes of the Intel HEX format.
 */
namespace DalmeTo
{
    public class IntelHexRecord
    {
        public enum RecordTypeEnum
        {
            Data = 0,
            EndOfFile = 1,
            ExtendedSegmentAddress = 2,
            StartSegmentAddress = 3,
            ExtendedLinearAddress = 4,
            StartLinearAddress = 5
        };

        public RecordTypeEnum RecordType
        { get; set; }

        public int ByteCount
        { get; set; }
        public int Address
        { get; set; }

        public byte[] Bytes
        { get; set; }

        public int CheckSum
        { get; set; }
    }
}
