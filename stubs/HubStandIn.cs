// Stand-in for a Calberen Hub or Hub DSP, the USB HID device that the program updates. It is not the
// device's firmware: it keeps the state that the program reads and writes (the MCU's two flash banks,
// eight external flash files, an RTX module and, on the Hub DSP, a Dante module) and answers the MIN frames it receives in
// Form1's report layout (report id 1, a count, up to 62 MIN bytes) from that state.
// Which hubs are plugged in at start comes from the environment variable CALBEREN_HUBS, a
// comma-separated list of product names ("Calberen Hub", "Calberen Hub DSP"); none when it is
// unset. Tests plug and unplug hubs with Plug and Unplug.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using Mighty.HID;

namespace Stubs
{
    public class HubStandIn
    {
        public const string PluggedHubsVariable = "CALBEREN_HUBS";

        // MIN ids are the tasks; payload byte 0 is the type and byte 1 the subtask.
        internal const byte TaskRtx = 0x01, TaskFlash = 0x02, TaskNor = 0x03, TaskMisc = 0x05;
        internal const byte Request = 0x10, Confirm = 0x80, Indication = 0xC0;

        private static readonly List<HubStandIn> plugged = new List<HubStandIn>();
        private static int hubCount;

        private readonly MinCodec codec = new MinCodec();
        private Connection connection;

        static HubStandIn()
        {
            foreach (string product in (Environment.GetEnvironmentVariable(PluggedHubsVariable) ?? "").Split(','))
            {
                if (product.Trim().Length > 0)
                {
                    Plug(product.Trim());
                }
            }
        }

        public HubStandIn(string product)
        {
            int number = Interlocked.Increment(ref hubCount);
            bool dsp = product == "Calberen Hub DSP";
            Info = new HIDInfo(product, "CH" + number.ToString("D6"), "Calberen", "standin-hid-" + number, 0x0483, dsp ? (short)0x5751 : (short)0x5750);
            Dante = dsp ? new DanteModuleStandIn() : null;
        }

        public HIDInfo Info { get; }
        public byte[] McuVersion { get; set; } = { 2, 1 };
        public Dictionary<uint, byte> ActiveBank { get; private set; } = new Dictionary<uint, byte>();
        public Dictionary<uint, byte> InactiveBank { get; private set; } = new Dictionary<uint, byte>();
        public FlashFile[] FlashFiles { get; } = Enumerable.Range(0, 8).Select(i => new FlashFile()).ToArray();
        public RtxModuleStandIn Rtx { get; } = new RtxModuleStandIn();
        public int ResetMilliseconds { get; set; } = 2000;
        public DanteModuleStandIn Dante { get; }

        /// <summary>
        /// Raised with the task and the payload of each frame the hub receives, before it answers.
        /// </summary>
        public event Action<byte, byte[]> FrameReceived;

        public static HubStandIn[] Plugged
        {
            get { lock (plugged) return plugged.ToArray(); }
        }

        public bool IsPlugged
        {
            get { lock (plugged) return plugged.Contains(this); }
        }

        public static HubStandIn Plug(string product)
        {
            HubStandIn hub = new HubStandIn(product);
            hub.PlugIn();
            return hub;
        }

        public void PlugIn()
        {
            lock (plugged)
            {
                plugged.Add(this);
            }
            ManagementEventWatcher.RaiseDeviceChange();
        }

        public void Unplug()
        {
            lock (plugged)
            {
                plugged.Remove(this);
            }
            connection?.Close();
            ManagementEventWatcher.RaiseDeviceChange();
        }

        /// <summary>
        /// Opens the plugged hub at path, as HIDDev.Open does; null when there is none.
        /// </summary>
        internal static Connection Connect(string path)
        {
            HubStandIn hub = Plugged.FirstOrDefault(h => h.Info.Path == path);
            if (hub == null)
            {
                return null;
            }
            lock (hub)
            {
                hub.connection?.Close();
                hub.connection = new Connection(hub);
                return hub.connection;
            }
        }

        /// <summary>
        /// One opening of the hub: reports written go to the hub, its answers queue up for Read,
        /// which blocks for the next one and throws once the connection is closed.
        /// </summary>
        internal sealed class Connection
        {
            private readonly HubStandIn hub;
            private readonly BlockingCollection<byte[]> reports = new BlockingCollection<byte[]>();
            private readonly CancellationTokenSource closed = new CancellationTokenSource();

            internal Connection(HubStandIn hub)
            {
                this.hub = hub;
            }

            internal void Write(byte[] report)
            {
                if (closed.IsCancellationRequested)
                {
                    throw new IOException("HID device is not connected");
                }
                hub.Receive(report);
            }

            internal void Read(byte[] report)
            {
                try
                {
                    reports.Take(closed.Token).CopyTo(report, 0);
                }
                catch (OperationCanceledException)
                {
                    throw new IOException("HID device is not connected");
                }
            }

            internal void Close()
            {
                closed.Cancel();
            }

            internal void Queue(byte[] report)
            {
                reports.Add(report);
            }
        }

        private void Receive(byte[] report)
        {
            lock (this)
            {
                if (report[0] != 1)
                {
                    return;
                }
                foreach (KeyValuePair<byte, byte[]> frame in codec.Decode(report, 2, report[1]))
                {
                    FrameReceived?.Invoke(frame.Key, frame.Value);
                    if (IsPlugged && frame.Value.Length >= 2 && frame.Value[0] == Request)
                    {
                        Handle(frame.Key, frame.Value);
                    }
                }
            }
        }

        private void Handle(byte task, byte[] request)
        {
            switch (task)
            {
                case TaskMisc:
                    if (request[1] == 0x0F) // GET_MCU_FW_VERSION
                    {
                        Send(TaskMisc, Indication, request[1], McuVersion[0], McuVersion[1]);
                    }
                    else if (Dante == null)
                    {
                        Send(TaskMisc, Confirm, request[1], 5); // TASK_MISC_NOT_PRESENT
                    }
                    else
                    {
                        Dante.Handle(request, answer => Send(TaskMisc, answer));
                    }
                    break;
                case TaskFlash:
                    HandleFlash(request);
                    break;
                case TaskNor:
                    HandleNor(request);
                    break;
                case TaskRtx:
                    Rtx.Handle(request, answer => Send(TaskRtx, answer));
                    break;
            }
        }

        private void HandleFlash(byte[] request)
        {
            switch (request[1])
            {
                case 0x01: // ERASE_INACTIVE_BANK
                    InactiveBank.Clear();
                    Send(TaskFlash, Confirm, request[1], 0);
                    break;
                case 0x02: // WRITE_INACTIVE_BANK: address at 3, count at 7, data from 8
                    {
                        uint address = BigEndian(request, 3);
                        for (int i = 0; i < request[7]; i++)
                        {
                            InactiveBank[address + (uint)i] = request[8 + i];
                        }
                        Send(TaskFlash, Confirm, request[1], 0);
                        break;
                    }
                case 0x04: // GET_INACTIVE_BANK_CRC
                    {
                        byte[] image = InactiveBank.OrderBy(b => b.Key).Select(b => b.Value).ToArray();
                        byte[] answer = { Indication, request[1], 0 };
                        Send(TaskFlash, answer.Concat(BigEndianBytes(~MinCodec.Crc32(image, 0, image.Length, 0xFFFFFFFF))).ToArray());
                        break;
                    }
                case 0x05: // FLIP_FLASH_BANKS
                    Send(TaskFlash, Confirm, request[1], 0);
                    new Thread(Reset) { IsBackground = true }.Start();
                    break;
            }
        }

        /// <summary>
        /// A file in the external flash: its bytes, and the checksum and true size written for it.
        /// </summary>
        public class FlashFile
        {
            public List<byte> Data { get; } = new List<byte>();
            public uint Checksum { get; set; }
            public uint TrueSize { get; set; }

            /// <summary>
            /// The CRC-32 of the first count stored bytes.
            /// </summary>
            internal uint Crc(int count)
            {
                return ~MinCodec.Crc32(Data.ToArray(), 0, Math.Min(count, Data.Count), 0xFFFFFFFF);
            }
        }

        /// <summary>
        /// The external flash requests carry the file index at byte 2.
        /// </summary>
        private void HandleNor(byte[] request)
        {
            FlashFile file = FlashFiles[request[2]];
            byte status = 0;
            switch (request[1])
            {
                case 0x09: // CALCULATE_CRC
                    if (file.Data.Count == 0)
                    {
                        status = 1; // TASK_NOR_CFM_FAILURE
                        break;
                    }
                    Send(TaskNor, Confirm, request[1], 0);
                    Send(TaskNor, new byte[] { Indication, request[1], 0 }.Concat(BigEndianBytes(file.Crc(file.Data.Count))).ToArray());
                    return;
                case 0x05: // ERASE_FILE
                    file.Data.Clear();
                    break;
                case 0x03: // WRITE_FILE: address at 3, count at 7, data from 8
                    {
                        int address = (int)BigEndian(request, 3);
                        while (file.Data.Count < address + request[7])
                        {
                            file.Data.Add(0xFF);
                        }
                        for (int i = 0; i < request[7]; i++)
                        {
                            file.Data[address + i] = request[8 + i];
                        }
                        break;
                    }
                case 0x07: // WRITE_CHECKSUM
                    file.Checksum = BigEndian(request, 3);
                    break;
                case 0x08: // WRITE_TRUE_FILE_SIZE
                    file.TrueSize = BigEndian(request, 3);
                    break;
                case 0x06: // VERIFY_FILE
                    status = file.Crc((int)file.TrueSize) == file.Checksum ? (byte)0 : (byte)7; // TASK_NOR_CRC_FAILURE
                    break;
                default:
                    return;
            }
            Send(TaskNor, Confirm, request[1], status);
        }

        /// <summary>
        /// After a bank flip the hub resets: it leaves the bus, boots from the other bank and
        /// enumerates again ResetMilliseconds later, at the same path.
        /// </summary>
        private void Reset()
        {
            Thread.Sleep(200);
            Unplug();
            lock (this)
            {
                Dictionary<uint, byte> bank = ActiveBank;
                ActiveBank = InactiveBank;
                InactiveBank = bank;
            }
            Thread.Sleep(ResetMilliseconds);
            PlugIn();
        }

        private void Send(byte task, params byte[] payload)
        {
            byte[] frame = MinCodec.Encode(task, payload);
            for (int offset = 0; offset < frame.Length; offset += 62)
            {
                byte[] report = new byte[64];
                report[0] = 1;
                report[1] = (byte)Math.Min(62, frame.Length - offset);
                Array.Copy(frame, offset, report, 2, report[1]);
                connection?.Queue(report);
            }
        }

        internal static uint BigEndian(byte[] data, int offset)
        {
            return (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);
        }

        internal static byte[] BigEndianBytes(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
