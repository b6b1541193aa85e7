// Part of the hub stand-in (HubStandIn.cs): the Hub DSP's Dante module, a 4-channel "Ultimo4X". It
// keeps a version for its Audinate firmware and one for its config, and answers the MISC requests
// that the program sends it.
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

        internal void Handle(byte[] request, Action<byte[]> send)
        {
            switch (request[1])
            {
                case 0x0D: // GET_DANTE_INFO
                    send(new byte[] { HubStandIn.Confirm, request[1], 0 });
                    send(Info(request[1]));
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
