namespace DalmeTo
{
    public class FWU_Device
    {
        /// <summary>
        /// MATCH_INVALID is pinned to -1, so the others take 0, 1 and 2 in declaration order;
        /// reordering them changes their values.
        /// </summary>
        public enum FWU_FILE_MATCH
        {
            MATCH_INVALID = -1,              // file device does not match
            MATCH_EQUAL,                     // file timestamp is equal to the device timestamp
            MATCH_OLDER,                     // file timestamp is before the device timestamp
            MATCH_NEWER                      // file timestamp is after the device timestamp
        };

        /// <summary>
        /// The states number 0 to 4 in declaration order.
        /// </summary>
        public enum FWU_UPDATE_STATE
        {
            UPDATE_PENDING,                  // an update is pending
            UPDATE_CHECKING,                 // an update is checking an image is present
            UPDATE_ERASING,                  // the update has entered the erase phase
            UPDATE_WRITING,                  // the update has entered the write phase
            UPDATE_VERIFYING                 // the update has entered the verify phase
        }

        public uint[] device_id = new uint[2];

        public uint[] time_stamp = new uint[2];

        public uint[] info_offset = new uint[2];
        public uint[] range_start = new uint[2];
        public uint[] range_size = new uint[2];
    }
}
