/*
 * Parses FWU firmware images, from a file path or a byte array, into an FWU_File holding the
 * high-area data blocks, then answers address queries against those blocks. Both fwu_open
 * overloads decode a 64-byte header into the shared static fwu_header and check its magic, version
 * 5 and CRC. They then read each announced block: an 8-byte address/size header into the shared
 * static db, followed by padded payload and CRC. Problems are printed to the console rather than
 * thrown, so the result keeps only the blocks read before the first failure. fwu_get_data and
 * fwu_get_next_block work only on that returned FWU_File.
 */
using System;
using System.IO;
using System.Linq;

namespace DalmeTo
{
    public class FWU_File_Operations
    {
        /// <summary>
        /// Shared by both fwu_open overloads and overwritten on every call, so it holds only the
        /// header of the most recent parse; callers read results from the returned FWU_File.
        /// </summary>
        private static FWU_Header fwu_header = new FWU_Header();
        /// <summary>
        /// Scratch holder for the address/size header of the block being read, reused for every
        /// block and every call.
        /// </summary>
        private static FWU_Data_Block_Header db = new FWU_Data_Block_Header();

        /// <summary>
        /// Stored into FWU_File.image_type as a byte: IMAGE_MAIN when the header's low area has a
        /// nonzero size, IMAGE_AUX otherwise.
        /// </summary>
        public enum ImageType
        {
            IMAGE_MAIN = 0,
            IMAGE_AUX
        }

        /// <summary>
        /// Throws ArgumentException only when the path does not exist. Any other problem is printed
        /// or silently skipped, and the returned FWU_File then has no blocks or stops at the
        /// failing one. These problems are a short header, bad magic or version, CRC mismatch,
        /// low-area data, no high-area data, or a bad block. A block_count of 0 is the only sign a
        /// caller gets of a header failure.
        /// </summary>
        public static FWU_File fwu_open(string filepath)
        {
            FWU_File fwufile = new FWU_File();

            FWU_Data data;
            uint count = 0, err = 0;
            ushort crc;

            // Created up front so callers get an empty list, not null, even when the header is
            // rejected.
            fwufile.data = new System.Collections.Generic.List<FWU_Data>();

            if (File.Exists(filepath))
            {
                // The header is exactly 64 bytes; if the first Read returns fewer, the header is
                // skipped and the empty result is returned without a message.
                byte[] buffer = new byte[64];

                using (FileStream fstream = File.OpenRead(filepath))
                {
                    // read in the file header
                    if (fstream.Read(buffer, 0, buffer.Length) == 64)
                    {
                        // Layout: bytes 0–2 magic, 3 version, 4–31 low area, 32–59 high area,
                        // 60–61 header CRC; bytes 62–63 are not read, and multi-byte fields are
                        // read by BitConverter in host byte order.
                        Array.Copy(buffer, 0, fwu_header.magic, 0, 3);

                        fwu_header.version = buffer[3];

                        // Each 28-byte area record holds 32-bit info block offset, address, size
                        // and device id at +0, +4, +8 and +12. A 5-byte link date follows at +16
                        // and the block count at +24; bytes +21 to +23 are skipped.
                        fwu_header.low_area.info_block_offset = BitConverter.ToUInt32(buffer, 4);
                        fwu_header.low_area.address = BitConverter.ToUInt32(buffer, 8);
                        fwu_header.low_area.size = BitConverter.ToUInt32(buffer, 12);
                        fwu_header.low_area.device_id = BitConverter.ToUInt32(buffer, 16);

                        Array.Copy(buffer, 20, fwu_header.low_area.link_date, 0, 5);

                        fwu_header.low_area.block_count = BitConverter.ToUInt32(buffer, 28);

                        fwu_header.high_area.info_block_offset = BitConverter.ToUInt32(buffer, 32);
                        fwu_header.high_area.address = BitConverter.ToUInt32(buffer, 36);
                        fwu_header.high_area.size = BitConverter.ToUInt32(buffer, 40);
                        fwu_header.high_area.device_id = BitConverter.ToUInt32(buffer, 44);

                        Array.Copy(buffer, 48, fwu_header.high_area.link_date, 0, 5);

                        fwu_header.high_area.block_count = BitConverter.ToUInt32(buffer, 56);

                        fwu_header.crc = BitConverter.ToUInt16(buffer, 60);

                        // Covers bytes 0–59, everything before the stored CRC, starting from
                        // 0xFFFF; it is computed here but only compared once magic and version
                        // match.
                        crc = Util.CRC16CCITT(buffer, 0xFFFF, 60);

                        // Any other magic or version falls through with no message and returns the
                        // empty FWU_File.
                        if (fwu_header.magic[0] == (byte)'F' && fwu_header.magic[1] == (byte)'W' && fwu_header.magic[2] == (byte)'U' && fwu_header.version == 5)
                        {
                            // The checks run in order, and the first failure is printed and ends
                            // parsing. Only images whose data lies entirely in the high area are
                            // accepted: low_area.block_count must be 0 and high_area.block_count
                            // at least 1.
                            if (fwu_header.crc != crc)
                                Console.WriteLine("error: crc mismatch\n");
                            else if (fwu_header.low_area.block_count > 0)
                                Console.WriteLine("error: cannot handle data in low area\n");
                            else if (fwu_header.high_area.block_count == 0)
                                Console.WriteLine("error: expected data in high area\n");
                            else
                            {
                                // save the data in the high area, this is where the bootloader will get
                                // the image from for the update
                                count = fwu_header.high_area.block_count;

                                // Identity and timestamp come from the high area, the region the
                                // blocks are loaded from; the low area contributes only its
                                // address and size.
                                fwufile.device_id = fwu_header.high_area.device_id;
                                fwufile.time_stamp = Util.linkdate2timestamp(fwu_header.high_area.link_date);
                                fwufile.image_type = fwu_header.low_area.size > 0 ? (byte)ImageType.IMAGE_MAIN : (byte)ImageType.IMAGE_AUX;
                                fwufile.low_start = fwu_header.low_area.address;
                                fwufile.low_size = fwu_header.low_area.size;
                                fwufile.high_start = fwu_header.high_area.address;
                                fwufile.high_size = fwu_header.high_area.size;
                                // Counts only blocks that pass every check; fwu_get_data and
                                // fwu_get_next_block loop up to this value, so it must stay equal
                                // to data.Count.
                                fwufile.block_count = 0;

                                // read in the data
                                for (uint i = 0; i < count; i++)
                                {
                                    data = new FWU_Data();

                                    byte[] dbbuf = new byte[8];
                                    // Each block begins with an 8-byte header: target address,
                                    // then payload size in bytes.
                                    int retval = fstream.Read(dbbuf, 0, 8);

                                    db.address = BitConverter.ToUInt32(dbbuf, 0);
                                    db.size = BitConverter.ToUInt32(dbbuf, 4);


                                    // The block must lie wholly inside the high area. Because
                                    // db.size <= area size is tested first, area size - db.size
                                    // cannot wrap, and the next test then means address + size <=
                                    // start + area size with no 32-bit overflow. The last test
                                    // needs at least size + 8 bytes left after the block header.
                                    // Example: area 0x8000 of size 0x1000, block 0x8F00 of size
                                    // 0x100 passes (0xF00 <= 0xF00); size 0x101 fails (0xF00 >
                                    // 0xEFF).
                                    if (retval == 8 && db.address >= fwu_header.high_area.address && db.size <= fwu_header.high_area.size
                                        && db.address - fwu_header.high_area.address <= fwu_header.high_area.size - db.size
                                        && (long)db.size + 8 <= fstream.Length - fstream.Position)
                                    {
                                        // The payload is padded to a multiple of 4 bytes and
                                        // followed by a 4-byte trailer whose first two bytes hold
                                        // the block CRC. Example: size 5 gives 5 & 3 = 1, padded
                                        // to 8, plus 4 = 12 bytes read, CRC at offset 8; size 8
                                        // also gives 12 with CRC at offset 8.
                                        uint size = db.size;

                                        if ((db.size & 3) > 0)
                                            size += 4 - (db.size & 3);

                                        size += 4;

                                        // data.data keeps padding and trailer, so its length
                                        // exceeds data.size; readers treat data.size as the valid
                                        // length.
                                        data.data = new byte[size];

                                        if (fstream.Read(data.data, 0, (int)size) == size)
                                        {
                                            // The block CRC starts at 0xFFFF over the 8 header
                                            // bytes rebuilt from the parsed address and size. It
                                            // then continues over only the db.size payload bytes,
                                            // leaving out padding and trailer.
                                            crc = Util.CRC16CCITT((BitConverter.GetBytes(db.address)).Concat(BitConverter.GetBytes(db.size)).ToArray(), 0xFFFF, 8);
                                            crc = Util.CRC16CCITT(data.data, crc, db.size);

                                            if (crc != BitConverter.ToUInt16(data.data, (int)(size - 4)))
                                            {
                                                // A CRC failure stops reading further blocks; blocks
                                                // already added stay in the result.
                                                Console.WriteLine("error: crc mismatch\n");
                                                break;
                                            }

                                            data.address = db.address;
                                            data.size = db.size;

                                            fwufile.data.Add(data);

                                            fwufile.block_count++;

                                            // Skips the err++ and break below, which any block
                                            // failing the bounds checks or a short read reaches.
                                            continue;
                                        }
                                    }

                                    err++;

                                    break;
                                }

                                // The summary is printed whenever the header checks pass, even if
                                // a block failed. Each range line shows the block start and end as
                                // address + size, exclusive.
                                Console.WriteLine("low area:");
                                Console.WriteLine("address     0x{0:X}", fwu_header.low_area.address);
                                Console.WriteLine("size        0x{0:X}", fwu_header.low_area.size);
                                Console.WriteLine("info_block_offset  0x{0:X}", fwu_header.low_area.info_block_offset);
                                Console.WriteLine("device_id   0x{0:X}", fwu_header.low_area.device_id);
                                Console.WriteLine("link_date   {0:X}{1:X}{2:X} {3:X}{4:X}", fwu_header.low_area.link_date[0], fwu_header.low_area.link_date[1], fwu_header.low_area.link_date[2], fwu_header.low_area.link_date[3], fwu_header.low_area.link_date[4]);
                                Console.WriteLine("block_count {0}", fwu_header.low_area.block_count);

                                Console.WriteLine("\nhigh area:");
                                Console.WriteLine("address     0x{0:X}", fwu_header.high_area.address);
                                Console.WriteLine("size        0x{0:X}", fwu_header.high_area.size);
                                Console.WriteLine("info_block_offset  0x{0:X}", fwu_header.high_area.info_block_offset);
                                Console.WriteLine("device_id   0x{0:X}", fwu_header.high_area.device_id);
                                Console.WriteLine("link_date   {0:X}{1:X}{2:X} {3:X}{4:X}", fwu_header.high_area.link_date[0], fwu_header.high_area.link_date[1], fwu_header.high_area.link_date[2], fwu_header.high_area.link_date[3], fwu_header.high_area.link_date[4]);
                                Console.WriteLine("block_count {0}", fwu_header.high_area.block_count);

                                for (int i = 0; i < fwufile.block_count; i++)
                                {
                                    Console.WriteLine("  0x{0:X}--0x{1:X}", fwufile.data[i].address, fwufile.data[i].address + fwufile.data[i].size);
                                }

                                Console.WriteLine("\n");
                            }
                        }
                    }

                    fstream.Close();
                }
            }
            else
            {
                // A missing file is the only condition this overload reports by exception.
                throw new ArgumentException(String.Format("File {0} does not exist!", filepath));
            }

            return fwufile;
        }

        /// <summary>
        /// Follows the file overload step for step, but reads from an array and tracks the read
        /// offset in position. Explicit length checks take the place of the stream's Read counts. A
        /// too-short array is printed rather than thrown, and a null array throws on the Length
        /// access.
        /// </summary>
        public static FWU_File fwu_open(byte[] FwBytes)
        {
            FWU_File fwufile = new FWU_File();

            FWU_Data data;
            uint count = 0, err = 0;
            ushort crc;
            uint position = 0;

            fwufile.data = new System.Collections.Generic.List<FWU_Data>();

            if (FwBytes.Length >= 64)
            {
                byte[] buffer = new byte[64];

                // read in the file header
                Array.Copy(FwBytes, 0, buffer, 0, buffer.Length); position += (uint)buffer.Length;
                {
                    // The header was copied from offset 0, so position is now 64, where the first
                    // block header starts.
                    Array.Copy(buffer, 0, fwu_header.magic, 0, 3);

                    fwu_header.version = buffer[3];

                    fwu_header.low_area.info_block_offset = BitConverter.ToUInt32(buffer, 4);
                    fwu_header.low_area.address = BitConverter.ToUInt32(buffer, 8);
                    fwu_header.low_area.size = BitConverter.ToUInt32(buffer, 12);
                    fwu_header.low_area.device_id = BitConverter.ToUInt32(buffer, 16);

                    Array.Copy(buffer, 20, fwu_header.low_area.link_date, 0, 5);

                    fwu_header.low_area.block_count = BitConverter.ToUInt32(buffer, 28);

                    fwu_header.high_area.info_block_offset = BitConverter.ToUInt32(buffer, 32);
                    fwu_header.high_area.address = BitConverter.ToUInt32(buffer, 36);
                    fwu_header.high_area.size = BitConverter.ToUInt32(buffer, 40);
                    fwu_header.high_area.device_id = BitConverter.ToUInt32(buffer, 44);

                    Array.Copy(buffer, 48, fwu_header.high_area.link_date, 0, 5);

                    fwu_header.high_area.block_count = BitConverter.ToUInt32(buffer, 56);

                    fwu_header.crc = BitConverter.ToUInt16(buffer, 60);

                    crc = Util.CRC16CCITT(buffer, 0xFFFF, 60);

                    if (fwu_header.magic[0] == (byte)'F' && fwu_header.magic[1] == (byte)'W' && fwu_header.magic[2] == (byte)'U' && fwu_header.version == 5)
                    {
                        if (fwu_header.crc != crc)
                            Console.WriteLine("error: crc mismatch\n");
                        else if (fwu_header.low_area.block_count > 0)
                            Console.WriteLine("error: cannot handle data in low area\n");
                        else if (fwu_header.high_area.block_count == 0)
                            Console.WriteLine("error: expected data in high area\n");
                        else
                        {
                            // save the data in the high area, this is where the bootloader will get
                            // the image from for the update
                            count = fwu_header.high_area.block_count;

                            fwufile.device_id = fwu_header.high_area.device_id;
                            fwufile.time_stamp = Util.linkdate2timestamp(fwu_header.high_area.link_date);
                            fwufile.image_type = fwu_header.low_area.size > 0 ? (byte)ImageType.IMAGE_MAIN : (byte)ImageType.IMAGE_AUX;
                            fwufile.low_start = fwu_header.low_area.address;
                            fwufile.low_size = fwu_header.low_area.size;
                            fwufile.high_start = fwu_header.high_area.address;
                            fwufile.high_size = fwu_header.high_area.size;
                            fwufile.block_count = 0;

                            // read in the data
                            for (uint i = 0; i < count; i++)
                            {
                                data = new FWU_Data();

                                byte[] dbbuf = new byte[8];

                                // Stops before copying when fewer than 8 bytes remain for a block
                                // header; the long arithmetic keeps position + 8 from wrapping.
                                if (position + 8L > FwBytes.Length)
                                {
                                    err++;
                                    break;
                                }

                                Array.Copy(FwBytes, position, dbbuf, 0, 8); position += 8;

                                db.address = BitConverter.ToUInt32(dbbuf, 0);
                                db.size = BitConverter.ToUInt32(dbbuf, 4);

                                // Same bounds rules as the file overload, with remaining bytes
                                // measured from position, which already points past this block
                                // header.
                                if (db.address >= fwu_header.high_area.address && db.size <= fwu_header.high_area.size
                                    && db.address - fwu_header.high_area.address <= fwu_header.high_area.size - db.size
                                    && (long)db.size + 8 <= (long)FwBytes.Length - position)
                                {
                                    uint size = db.size;

                                    if ((db.size & 3) > 0)
                                        size += 4 - (db.size & 3);

                                    size += 4;

                                    // Confirms the padded payload and 4-byte trailer fit in the
                                    // array before copying, so Array.Copy stays inside FwBytes.
                                    if (position + (long)size > FwBytes.Length)
                                    {
                                        err++;
                                        break;
                                    }

                                    data.data = new byte[size];

                                    // position advances by the padded size, so the next block
                                    // header is read right after this block's trailer.
                                    Array.Copy(FwBytes, position, data.data, 0 , size); position += size;
                                    {
                                        crc = Util.CRC16CCITT((BitConverter.GetBytes(db.address)).Concat(BitConverter.GetBytes(db.size)).ToArray(), 0xFFFF, 8);
                                        crc = Util.CRC16CCITT(data.data, crc, db.size);

                                        if (crc != BitConverter.ToUInt16(data.data, (int)(size - 4)))
                                        {
                                            Console.WriteLine("error: crc mismatch\n");
                                            break;
                                        }

                                        data.address = db.address;
                                        data.size = db.size;

                                        fwufile.data.Add(data);

                                        fwufile.block_count++;

                                        continue;
                                    }
                                }

                                err++;

                                break;
                            }

                            Console.WriteLine("low area:");
                            Console.WriteLine("address     0x{0:X}", fwu_header.low_area.address);
                            Console.WriteLine("size        0x{0:X}", fwu_header.low_area.size);
                            Console.WriteLine("info_block_offset  0x{0:X}", fwu_header.low_area.info_block_offset);
                            Console.WriteLine("device_id   0x{0:X}", fwu_header.low_area.device_id);
                            Console.WriteLine("link_date   {0:X}{1:X}{2:X} {3:X}{4:X}", fwu_header.low_area.link_date[0], fwu_header.low_area.link_date[1], fwu_header.low_area.link_date[2], fwu_header.low_area.link_date[3], fwu_header.low_area.link_date[4]);
                            Console.WriteLine("block_count {0}", fwu_header.low_area.block_count);

                            Console.WriteLine("\nhigh area:");
                            Console.WriteLine("address     0x{0:X}", fwu_header.high_area.address);
                            Console.WriteLine("size        0x{0:X}", fwu_header.high_area.size);
                            Console.WriteLine("info_block_offset  0x{0:X}", fwu_header.high_area.info_block_offset);
                            Console.WriteLine("device_id   0x{0:X}", fwu_header.high_area.device_id);
                            Console.WriteLine("link_date   {0:X}{1:X}{2:X} {3:X}{4:X}", fwu_header.high_area.link_date[0], fwu_header.high_area.link_date[1], fwu_header.high_area.link_date[2], fwu_header.high_area.link_date[3], fwu_header.high_area.link_date[4]);
                            Console.WriteLine("block_count {0}", fwu_header.high_area.block_count);

                            for (int i = 0; i < fwufile.block_count; i++)
                            {
                                Console.WriteLine("  0x{0:X}--0x{1:X}", fwufile.data[i].address, fwufile.data[i].address + fwufile.data[i].size);
                            }

                            Console.WriteLine("\n");
                        }
                    }
                }
            }
            else
            {
                // An array under 64 bytes cannot hold a header and yields an empty FWU_File.
                Console.WriteLine("RTX firmware data is too short");
            }

            return fwufile;
        }

        /// <summary>
        /// Copies up to request_size bytes starting at address from the first block containing it
        /// and sets actual_size to the copied length. The copy never crosses that block's end, so a
        /// caller wanting more calls again at address + actual_size, with fwu_get_next_block to
        /// find where data resumes. A null fwufile or an address in no block gives null with
        /// actual_size 0.
        /// </summary>
        public static byte[] fwu_get_data(FWU_File fwufile, uint address, uint request_size, ref uint actual_size)
        {
            if (fwufile != null)
            {
                for (uint i = 0; i < fwufile.block_count; i++)
                {
                    if (address >= fwufile.data[(int)i].address && address < fwufile.data[(int)i].address + fwufile.data[(int)i].size)
                    {
                        // Bytes left from address to the block end; the uint subtraction may wrap,
                        // but adding size brings it back. Example: block 0x1000 of size 0x100 and
                        // address 0x1080 give 0x1000 - 0x1080 + 0x100 = 0x80, then capped by
                        // request_size.
                        uint size = fwufile.data[(int)i].address - address + fwufile.data[(int)i].size;

                        if (request_size < size)
                            size = request_size;

                        actual_size = size;

                        byte[] data = new byte[actual_size];

                        // The source offset is address minus block start; padding and trailer in
                        // data.data are never copied because size stops at the payload end.
                        Array.Copy(fwufile.data[(int)i].data, address - fwufile.data[(int)i].address, data, 0, actual_size);

                        return data;
                    }
                }
            }

            // Leaves actual_size at 0 on every not-found path.
            if (actual_size > 0)
                actual_size = 0;

            return null;
        }

        /// <summary>
        /// Returns address itself when a block contains it, otherwise the lowest block start above
        /// address, or 0 when no block starts above it. Example with blocks at 0x1000 (size 0x100)
        /// and 0x3000: 0x1050 returns 0x1050, 0x1200 returns 0x3000, 0x4000 returns 0. Block order
        /// does not matter, since the loop compares every block unless one contains address.
        /// </summary>
        public static uint fwu_get_next_block(FWU_File fwufile, uint address)
        {
            // UInt32.MaxValue marks that no candidate has been found yet and is turned into 0 at
            // the end.
            uint candidate = UInt32.MaxValue;

            uint i;

            if (fwufile != null)
            {
                for (i = 0; i < fwufile.block_count; i++)
                {
                    if (address >= fwufile.data[(int)i].address && address < fwufile.data[(int)i].address + fwufile.data[(int)i].size)
                    {
                        return address;
                    }

                    if ((fwufile.data[(int)i].address > address) && (fwufile.data[(int)i].address < candidate))
                        candidate = fwufile.data[(int)i].address;
                }
            }

            if (candidate == UInt32.MaxValue)
                candidate = 0;

            return candidate;
        }
    }
}
