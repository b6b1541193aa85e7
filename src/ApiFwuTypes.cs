namespace DalmeTo
{
    /// <summary>
    /// One range of an RTX update; MinFrameBuilder writes each field as 4 bytes.
    /// </summary>
    public struct ApiFwuRangeType
    {
        public uint StartAddr;
        public uint Size;
    }

    /// <summary>
    /// One CRC entry of an RTX CRC32 response; MinFrameBuilder writes each field as 4 bytes.
    /// </summary>
    public struct ApiFwuCrc32Type
    {
        public uint Size;
        public uint Crc;
    }
}
