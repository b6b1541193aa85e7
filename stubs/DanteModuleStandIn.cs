// Part of the hub stand-in (HubStandIn.cs): the Hub DSP's Dante module, a 4-channel "Ultimo4X". It
// keeps a version for its Audinate firmware and one for its config, takes firmware uploads in
// 128-byte packets, and answers the MISC requests that the program sends it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs
{
    public class DanteModuleStandIn
    {
        public string ModelId { get; set; } = "Ultimo4X";

        /// <summary>
        /// Major, minor, bug fix and build.
        /// </summary>
        public uint[] AudinateVersion { get; set; } = { 4, 1, 2, 7 };
        public uint[] ConfigVersion { get; set; } = { 1, 0, 3, 12 };

        /// <summary>
        /// The last complete upload of each firmware type: 0 Audinate firmware, 1 config.
        /// </summary>
        public byte[][] Firmware { get; } = { new byte[0], new byte[0] };

        private readonly List<byte> upload = new List<byte>();
        private uint uploadSize;
        private byte uploadType;

        internal void Handle(byte[] request, Action<byte[]> send)
        {
            switch (request[1])
            {
                case 0x0D: // GET_DANTE_INFO
                    send(new byte[] { HubStandIn.Confirm, request[1], 0 });
                    send(Info(request[1]));
                    break;
                case 0x09: // GET_AUDINATE_FW_VERSION
                case 0x08: // GET_DANTE_FW_VERSION, the config's
                    {
                        uint[] version = request[1] == 0x09 ? AudinateVersion : ConfigVersion;
                        send(new byte[] { HubStandIn.Confirm, request[1], 0 });
                        send(new byte[] { HubStandIn.Indication, request[1], (byte)version[0], (byte)version[1], (byte)(version[2] >> 8), (byte)version[2] }
                            .Concat(HubStandIn.BigEndianBytes(version[3])).ToArray());
                        break;
                    }
                case 0x06: // START_DANTE_FW_UPGRADE: size at 2, file type at 6
                    uploadSize = HubStandIn.BigEndian(request, 2);
                    uploadType = request[6];
                    upload.Clear();
                    send(new byte[] { HubStandIn.Confirm, request[1], 0 });
                    send(new byte[] { HubStandIn.Indication, request[1], uploadType, 0 }); // started
                    break;
                case 0x07: // SEND_DANTE_FW_PACKET: end-of-transmission flag at 2, data from 3
                    {
                        byte dataEvent = 1; // packet taken
                        if (request[2] == 0)
                        {
                            upload.AddRange(request.Skip(3));
                        }
                        else if (upload.Count >= uploadSize)
                        {
                            Firmware[uploadType] = upload.Take((int)uploadSize).ToArray();
                            dataEvent = 3; // updated
                        }
                        else
                        {
                            dataEvent = 2; // failed
                        }
                        send(new byte[] { HubStandIn.Indication, request[1], uploadType, dataEvent });
                        break;
                    }
                case 0x0B: // RESET_DANTE
                    send(new byte[] { HubStandIn.Confirm, request[1], 0 });
                    break;
            }
        }

        /// <summary>
        /// The info indication: the general block (model id, nine 32-bit numbers, acquired) from
        /// byte 2, then the manufacturer block (model id, manufacturer id, six 32-bit numbers,
        /// acquired) from byte 47, numbers big-endian.
        /// </summary>
        private byte[] Info(byte subtask)
        {
            List<byte> info = new List<byte> { HubStandIn.Indication, subtask };
            byte[] model = Encoding.ASCII.GetBytes(ModelId.PadRight(8, '\0'));
            uint software = AudinateVersion[0] << 24 | AudinateVersion[1] << 16 | AudinateVersion[2];
            uint config = ConfigVersion[0] << 24 | ConfigVersion[1] << 16 | ConfigVersion[2];

            info.AddRange(model);
            foreach (uint number in new[] { software, AudinateVersion[3], software, AudinateVersion[3], 1u, 0u, 1u, 0u, 0u })
            {
                info.AddRange(HubStandIn.BigEndianBytes(number));
            }
            info.Add(1);
            info.AddRange(model);
            info.AddRange(Encoding.ASCII.GetBytes("Calberen"));
            foreach (uint number in new[] { software, AudinateVersion[3], config, ConfigVersion[3], 0u, 1u })
            {
                info.AddRange(HubStandIn.BigEndianBytes(number));
            }
            info.Add(1);
            return info.ToArray();
        }
    }
}
