namespace DalmeTo
{
    /// <summary>
    /// Each area fills 28 header bytes, the low area from offset 4 and the high area from offset
    /// 32.
    /// </summary>
    public class FWU_Area_Info
    {
        public uint info_block_offset;	// a flash block that stores the number of bytes used in the current data image
        public uint address;			// the RTX start address
        public uint size;				// the size of the RTX that is available for updating
        public uint device_id;			// type of auxiliary or main controller
        public byte[] link_date = new byte[5];		// when the RTX was linked
        public uint block_count;		// the number of upgrade data blocks
    }
}
