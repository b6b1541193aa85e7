// Part of the hub stand-in (HubStandIn.cs): the hub's RTX (DECT) module, answering the RTX task.
using System;

namespace Stubs
{
    public class RtxModuleStandIn
    {
        public byte[] SwVersion { get; set; } = { 0x01, 0x73 };

        internal void Handle(byte[] request, Action<byte[]> send)
        {
            switch (request[1])
            {
                case 0x09: // GET_SW_VERSION
                    send(new byte[] { HubStandIn.Indication, request[1], SwVersion[0], SwVersion[1] });
                    break;
            }
        }
    }
}
