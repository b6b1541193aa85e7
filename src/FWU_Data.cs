namespace DalmeTo
{
    /// <summary>
    /// size counts payload bytes only, excluding the padding and CRC word held in data.
    /// </summary>
    public class FWU_Data
    {
        public uint address;
        public uint size;

        // this includes 32-bit aligned size (1-4 bytes) and 16-bit crc
        public byte[] data;
    }
}
