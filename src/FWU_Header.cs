/*
 * In-memory form of the 64-byte FWU header filled by fwu_open: magic, version, two area records,
 * CRC.
 */
namespace DalmeTo
{
    public class FWU_Header
    {
        public byte[] magic = new byte[3];		// identifying information
        public byte version;		// file format version

        public FWU_Area_Info low_area = new FWU_Area_Info();
        public FWU_Area_Info high_area = new FWU_Area_Info();

        public ushort crc;
    }
}
