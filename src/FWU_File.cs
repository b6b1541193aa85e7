using System.Collections.Generic;

namespace DalmeTo
{
    public class FWU_File
    {
        public uint device_id;		// the device this image belongs to

        public uint time_stamp; 	// image time stamp

        public byte image_type;		// FWU_IMAGE_MAIN or FWU_IMAGE_AUX

        public uint low_start;		// start address of low flash
        public uint low_size;		// size of the update area in low flash
        public uint high_start;	// start address of high flash
        public uint high_size;		// size of the update area in high flash

        /// <summary>
        /// Equals data.Count after fwu_open; the lookup methods iterate only up to this count.
        /// </summary>
        public uint block_count;

        public List<FWU_Data> data;		// update data blocks
    }
}
