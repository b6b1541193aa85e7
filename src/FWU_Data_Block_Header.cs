/*
 * Holds the 8-byte address and size header that precedes each FWU data block.
 */
using System;

namespace DalmeTo
{
    [Serializable]
    class FWU_Data_Block_Header
    {
        public uint address;
        public uint size;
    }
}
