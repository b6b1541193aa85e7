// Part of the hub stand-in (HubStandIn.cs): the hub's RTX (DECT) module, answering the RTX task. It
// holds a main and an aux image and a flash memory that updates are written into, and runs the
// firmware update protocol of SEND_FWU_PACKET: the program's requests carry the primitive
// big-endian at bytes 2-3, the module's indications carry it little-endian, with little-endian
// fields after it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs
{
    public class RtxModuleStandIn
    {
        private const ushort EnableReq = 0x4F00, EnableCfm = 0x4F01, DeviceNotifyInd = 0x4F02, UpdateReq = 0x4F03, UpdateInd = 0x4F05,
                             UpdateRes = 0x4F06, GetBlockInd = 0x4F07, GetBlockRes = 0x4F08, CompleteInd = 0x4F0B, StatusInd = 0x4F0C,
                             SetFeaturesReq = 0x4F10, SetFeaturesCfm = 0x4F11, Crc32Ind = 0x4F14, Crc32Res = 0x4F15, ProgressInd = 0x4F16;
        private const int CrcSizesPerRequest = 4;
        private const ushort CrcSize = 0x100;
        private const uint BlockSize = 0x80;

        private enum Phase { Idle, Checking, Writing, Verifying }

        /// <summary>
        /// An image as the module announces it; info ids below 48 are main images, 48 and above aux.
        /// </summary>
        public class Image
        {
            public uint ChipId { get; set; }
            public uint InfoOffset { get; set; }
            public byte InfoId { get; set; }
            public byte[] LinkDate { get; set; }
            public uint RangeStart { get; set; }
            public uint RangeSize { get; set; }
        }

        public byte[] SwVersion { get; set; } = { 0x01, 0x73 };
        public Image Main { get; } = new Image { ChipId = 0x00350001, InfoOffset = 0x7F00, InfoId = 0x01, LinkDate = new byte[] { 0x24, 0x03, 0x15, 0x10, 0x30 }, RangeStart = 0x8000, RangeSize = 0x10000 };
        public Image Aux { get; } = new Image { ChipId = 0x00350002, InfoOffset = 0x2FF00, InfoId = 0x30, LinkDate = new byte[] { 0x24, 0x03, 0x15, 0x10, 0x30 }, RangeStart = 0x30000, RangeSize = 0x8000 };

        /// <summary>
        /// The module's flash, 0xFF where nothing is written.
        /// </summary>
        public byte[] Memory { get; } = Enumerable.Repeat((byte)0xFF, 0x38000).ToArray();

        private Action<byte[]> send;
        private bool enabled;
        private Phase phase;
        private Image updating;
        private ushort deviceNr;
        private byte[] newLinkDate;
        private uint context;
        private List<uint[]> ranges;
        private bool mismatch;
        private int rangeIndex;
        private uint blockAddress;

        internal void Handle(byte[] request, Action<byte[]> send)
        {
            this.send = send;
            if (request[1] == 0x09) // GET_SW_VERSION
            {
                send(new byte[] { HubStandIn.Indication, request[1], SwVersion[0], SwVersion[1] });
                return;
            }
            if (request[1] != 0x14) // SEND_FWU_PACKET
            {
                return;
            }

            switch ((ushort)(request[2] << 8 | request[3]))
            {
                case SetFeaturesReq:
                    Indicate(SetFeaturesCfm, 0);
                    break;
                case EnableReq:
                    enabled = request[4] == 1;
                    Indicate(EnableCfm, 0);
                    if (enabled)
                    {
                        Notify(Aux);
                        Notify(Main);
                        Indicate(StatusInd, 0);
                    }
                    break;
                case UpdateReq:
                    // The mode names the image by its info id.
                    updating = new[] { Main, Aux }.FirstOrDefault(image => image.InfoId == request[6]);
                    if (enabled && updating != null)
                    {
                        deviceNr = (ushort)(request[4] << 8 | request[5]);
                        Indicate(UpdateInd, BitConverter.GetBytes(deviceNr));
                    }
                    break;
                case UpdateRes:
                    // Link date at 6, context at 11, range count at 15, ranges (start, size) from 19.
                    newLinkDate = request.Skip(6).Take(5).ToArray();
                    context = HubStandIn.BigEndian(request, 11);
                    ranges = Enumerable.Range(0, (int)HubStandIn.BigEndian(request, 15))
                                       .Select(i => new[] { HubStandIn.BigEndian(request, 19 + 8 * i), HubStandIn.BigEndian(request, 23 + 8 * i) }).ToList();
                    StartCrcPass(Phase.Checking);
                    break;
                case Crc32Res:
                    CheckCrcs(request);
                    break;
                case GetBlockRes:
                    WriteBlock(request);
                    break;
            }
        }

        private void Indicate(ushort primitive, params byte[] fields)
        {
            send(new byte[] { HubStandIn.Indication, 0x14, (byte)primitive, (byte)(primitive >> 8) }.Concat(fields).ToArray());
        }

        private void Notify(Image image)
        {
            List<byte> fields = new List<byte> { 1, 0, 0 }; // mode 1, device 0
            fields.AddRange(BitConverter.GetBytes(image.ChipId));
            fields.AddRange(BitConverter.GetBytes(image.InfoOffset));
            fields.Add(image.InfoId);
            fields.AddRange(image.LinkDate);
            fields.AddRange(BitConverter.GetBytes(image.RangeStart));
            fields.AddRange(BitConverter.GetBytes(image.RangeSize));
            fields.AddRange(new byte[18]);
            Indicate(DeviceNotifyInd, fields.ToArray());
        }

        /// <summary>
        /// A pass asks for CRCs from the lowest range start, then with address 0 to go on, until an
        /// entry of size 0 marks the end.
        /// </summary>
        private void StartCrcPass(Phase pass)
        {
            phase = pass;
            mismatch = false;
            RequestCrcs(ranges.Select(range => range[0]).DefaultIfEmpty().Min());
        }

        private void RequestCrcs(uint address)
        {
            IEnumerable<byte> fields = BitConverter.GetBytes(deviceNr).Concat(BitConverter.GetBytes(context)).Concat(BitConverter.GetBytes(address))
                                                   .Concat(new[] { (byte)CrcSizesPerRequest });
            for (int i = 0; i < CrcSizesPerRequest; i++)
            {
                fields = fields.Concat(BitConverter.GetBytes(CrcSize));
            }
            Indicate(Crc32Ind, fields.ToArray());
        }

        /// <summary>
        /// Compares the CRC entries (size, CRC) of a CRC32 response, from its address on, with the
        /// memory.
        /// </summary>
        private void CheckCrcs(byte[] response)
        {
            uint address = HubStandIn.BigEndian(response, 10);
            bool end = response[14] == 0;
            for (int i = 0; i < response[14] && !end; i++)
            {
                uint size = HubStandIn.BigEndian(response, 15 + 8 * i);
                end = size == 0;
                if (!end)
                {
                    mismatch |= address + size > Memory.Length || MinCodec.Crc32(Memory, (int)address, (int)size, 0xFFFFFFFF) != HubStandIn.BigEndian(response, 19 + 8 * i);
                    address += size;
                }
            }

            // A mismatch while verifying ends the session at once, as the module does on an error.
            if (!end && !(phase == Phase.Verifying && mismatch))
            {
                RequestCrcs(0);
            }
            else if (phase == Phase.Checking && mismatch)
            {
                IEnumerable<byte> fields = BitConverter.GetBytes(deviceNr).Concat(new byte[] { 2 }) // erasing
                    .Concat(BitConverter.GetBytes((uint)ranges.Sum(range => range[1]))).Concat(BitConverter.GetBytes(ranges[0][0]));
                Indicate(ProgressInd, fields.ToArray());
                foreach (uint[] range in ranges)
                {
                    for (uint a = range[0]; a < range[0] + range[1] && a < Memory.Length; a++)
                    {
                        Memory[a] = 0xFF;
                    }
                }
                phase = Phase.Writing;
                rangeIndex = 0;
                blockAddress = ranges[0][0];
                RequestBlock();
            }
            else
            {
                if (phase == Phase.Verifying && !mismatch)
                {
                    updating.LinkDate = newLinkDate;
                }
                phase = Phase.Idle;
                Indicate(CompleteInd, BitConverter.GetBytes(deviceNr).Concat(new[] { mismatch ? (byte)1 : (byte)0 }).ToArray());
            }
        }

        private void RequestBlock()
        {
            uint end = ranges[rangeIndex][0] + ranges[rangeIndex][1];
            Indicate(GetBlockInd, BitConverter.GetBytes(deviceNr).Concat(BitConverter.GetBytes(context)).Concat(BitConverter.GetBytes(blockAddress))
                                              .Concat(BitConverter.GetBytes(Math.Min(BlockSize, end - blockAddress))).ToArray());
        }

        /// <summary>
        /// A GET_BLOCK response: address at 10, length at 14, data from 18.
        /// </summary>
        private void WriteBlock(byte[] response)
        {
            uint address = HubStandIn.BigEndian(response, 10);
            uint length = HubStandIn.BigEndian(response, 14);
            if (address + length <= Memory.Length)
            {
                Array.Copy(response, 18, Memory, address, length);
            }

            blockAddress = address + length;
            if (length > 0 && blockAddress < ranges[rangeIndex][0] + ranges[rangeIndex][1])
            {
                RequestBlock();
            }
            else if (++rangeIndex < ranges.Count)
            {
                blockAddress = ranges[rangeIndex][0];
                RequestBlock();
            }
            else
            {
                StartCrcPass(Phase.Verifying);
            }
        }
    }
}
