// Part of the hub stand-in (HubStandIn.cs): the hub's own MIN codec. The native library's callbacks
// are process-wide and belong to the program, so the hub frames and parses MIN here: 0xAA 0xAA 0xAA,
// id, length, payload, the CRC-32 of id, length and payload big-endian, 0x55; a 0x55 is stuffed
// after two 0xAA in a row past the header.
using System.Collections.Generic;
using System.Linq;

namespace Stubs
{
    internal class MinCodec
    {
        private const byte HeaderByte = 0xAA;
        private const byte StuffByte = 0x55;
        private const byte EofByte = 0x55;

        private enum State { SearchingForSof, Id, Length, Payload, Crc, Eof }

        private State state = State.SearchingForSof;
        private int headerBytesSeen;
        private byte id;
        private byte length;
        private readonly List<byte> payload = new List<byte>();
        private uint checksum;
        private int checksumBytes;

        /// <summary>
        /// The reflected CRC-32 register over count bytes from offset, starting from seed, without
        /// the final inversion.
        /// </summary>
        internal static uint Crc32(byte[] data, int offset, int count, uint seed)
        {
            uint crc = seed;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return crc;
        }

        internal static byte[] Encode(byte minId, byte[] framePayload)
        {
            List<byte> frame = new List<byte> { HeaderByte, HeaderByte, HeaderByte };
            int headerBytesInARow = 0;
            void Put(byte b)
            {
                frame.Add(b);
                headerBytesInARow = b == HeaderByte ? headerBytesInARow + 1 : 0;
                if (headerBytesInARow == 2)
                {
                    frame.Add(StuffByte);
                    headerBytesInARow = 0;
                }
            }

            byte[] counted = new[] { minId, (byte)framePayload.Length }.Concat(framePayload).ToArray();
            foreach (byte b in counted)
            {
                Put(b);
            }
            uint crc = ~Crc32(counted, 0, counted.Length, 0xFFFFFFFF);
            Put((byte)(crc >> 24));
            Put((byte)(crc >> 16));
            Put((byte)(crc >> 8));
            Put((byte)crc);
            frame.Add(EofByte);
            return frame.ToArray();
        }

        /// <summary>
        /// Feeds received bytes to the parser and returns each whole frame with a good CRC, as its
        /// id and payload.
        /// </summary>
        internal List<KeyValuePair<byte, byte[]>> Decode(byte[] data, int offset, int count)
        {
            List<KeyValuePair<byte, byte[]>> frames = new List<KeyValuePair<byte, byte[]>>();
            for (int i = offset; i < offset + count; i++)
            {
                byte b = data[i];
                if (headerBytesSeen == 2)
                {
                    headerBytesSeen = 0;
                    if (b == HeaderByte)
                    {
                        state = State.Id;
                    }
                    else if (b != StuffByte)
                    {
                        state = State.SearchingForSof;
                    }
                    continue;
                }
                headerBytesSeen = b == HeaderByte ? headerBytesSeen + 1 : 0;

                switch (state)
                {
                    case State.Id:
                        id = b;
                        state = State.Length;
                        break;
                    case State.Length:
                        length = b;
                        payload.Clear();
                        checksum = 0;
                        checksumBytes = 0;
                        state = length > 0 ? State.Payload : State.Crc;
                        break;
                    case State.Payload:
                        payload.Add(b);
                        if (payload.Count == length)
                        {
                            state = State.Crc;
                        }
                        break;
                    case State.Crc:
                        checksum = checksum << 8 | b;
                        if (++checksumBytes == 4)
                        {
                            byte[] counted = new[] { id, length }.Concat(payload).ToArray();
                            state = checksum == ~Crc32(counted, 0, counted.Length, 0xFFFFFFFF) ? State.Eof : State.SearchingForSof;
                        }
                        break;
                    case State.Eof:
                        if (b == EofByte)
                        {
                            frames.Add(new KeyValuePair<byte, byte[]>(id, payload.ToArray()));
                        }
                        state = State.SearchingForSof;
                        break;
                }
            }
            return frames;
        }
    }
}
