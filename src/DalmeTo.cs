/*
 * Builds the byte frames that the program sends for flash bank, NOR file, RTX firmware update,
 * Dante and version requests, and defines the task, subtask and status codes those frames use.
 * Each static builder makes a new array. Most arrays start with 0x10 and then a command byte,
 * followed by any fields, with multi-byte values written most significant byte first. No state is
 * shared between the builders, so they can be called in any order. A separate event-args type
 * carries the parts of a received frame, and Program starts the Windows Forms UI.
 */
using Microsoft.Win32.SafeHandles;
using Mighty.HID;
using System;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;
using System.IO.Ports;
using System.Drawing;
using System.Text;
using System.Security.Cryptography;

namespace DalmeTo
{
    /// <summary>
    /// Immutable carrier for a received frame's task ID, subtask ID, subtask mask byte and payload.
    /// The constructor stores the caller's array reference, not a copy, so later writes to that
    /// array show through Payload.
    /// </summary>
    public class MinApplicationFrameReceivedEventArgs : EventArgs
    {
        public byte TaskId { get; }
        public byte SubTaskId { get; }
        public byte SubTaskIdMask { get; }
        public byte[] Payload { get; }

        public MinApplicationFrameReceivedEventArgs(byte taskId, byte subTaskId, byte subTaskIdMask, byte[] payload)
        {
            TaskId = taskId;
            SubTaskId = subTaskId;
            SubTaskIdMask = subTaskIdMask;
            Payload = payload;
        }
    }
    public class MinFrameBuilder
    {
        public enum UISubtaskIDs
        {
            TASK_UI_SET_LED_APP_CONTROL_STATE = 0x01,
            TASK_UI_SET_STATUS_LED_STATE = 0x03,
            TASK_UI_GET_BUTTON_STATE = 0x05,
        }

        /// <summary>
        /// Some members, such as 0xF01 and 0xFFF, do not fit in one byte, so this enum keeps the
        /// default int base, unlike FlashSubtaskIDs and taskIDs.
        /// </summary>
        public enum RTXSubtaskIDs
        {
            TASK_RTX_SET_MUTE_STATE = 0x01,
            TASK_RTX_INITIATE_PAIRING = 0x02,
            TASK_RTX_GET_RTX_STATE = 0x03,
            TASK_RTX_GET_MUTE_STATE = 0x04,
            TASK_RTX_GET_DEVICE_NAME = 0x05,
            TASK_RTX_WRITE_NVS = 0x06,
            TASK_RTX_READ_NVS = 0x07,
            TASK_RTX_GET_POWER_MODE = 0x08,
            TASK_RTX_GET_SW_VERSION = 0x09,
            TASK_RTX_GET_RF_ID = 0x0A,
            TASK_RTX_GET_CONNECTION_QUALITY = 0x0B,
            TASK_RTX_ENABLE_AUDIO_POWER_METER = 0x0C,
            TASK_RTX_GET_AUDIO_LEVEL = 0x0D,
            TASK_RTX_SWITCH_USB_TO_RTX = 0x0E,
            TASK_RTX_SET_RF_LEVEL = 0x10,
            TASK_RTX_GET_RF_LEVEL = 0x11,
            TASK_RTX_SET_PAIRING = 0x12,
            TASK_RTX_SET_DECT_MODE = 0x13,
            TASK_RTX_SEND_FWU_PACKET = 0x14,
            TASK_RTX_SET_RTX_STATE = 0x15,
            TASK_RTX_SETUP_SUBSCRIPTION = 0xF01,
            TASK_RTX_DEBUG_MESSAGE = 0xFFF
        }

        /// <summary>
        /// TASK_MISC_RESET_MCU is 0xF02 and does not fit in a byte, so this enum also keeps the int
        /// base.
        /// </summary>
        public enum MISCSubtaskIDs
        {
            TASK_MISC_START_DANTE_FW_UPGRADE = 0x06,
            TASK_MISC_SEND_DANTE_FW_PACKET = 0x07,
            TASK_MISC_GET_DANTE_FW_VERSION = 0x08,
            TASK_MISC_GET_AUDINATE_FW_VERSION = 0x09,
            TASK_MISC_GET_MCU_FW_VERSION = 0x0F,
            TASK_MISC_RESET_MCU = 0xF02,
            TASK_MISC_RESET_DANTE = 0x0B,
            TASK_MISC_CHECK_DANTE_PRESENT = 0x0C,
            TASK_MISC_GET_DANTE_INFO = 0x0D
        }

        public enum FlashSubtaskIDs : byte
        {
            TASK_FLASH_ERASE_INACTIVE_BANK = 0x01,
            TASK_FLASH_WRITE_INACTIVE_BANK = 0x02,
            TASK_FLASH_READ_INACTIVE_BANK = 0x03,
            TASK_FLASH_GET_INACTIVE_BANK_CRC = 0x04,
            TASK_FLASH_FLIP_FLASH_BANKS = 0x05
        }

        /// <summary>
        /// Status codes that mirror the flash task's confirmation results, from 0x00 (OK) through
        /// 0x0D.
        /// </summary>
        public enum FlashCfm_Status
        {
            TASK_FLASH_FLASHIF_OK = 0x00,
            TASK_FLASH_FLASHIF_ERASEKO = 0x01,
            TASK_FLASH_FLASHIF_WRITINGCTRL_ERROR = 0x02,
            TASK_FLASH_FLASHIF_WRITING_ERROR = 0x03,
            TASK_FLASH_FLASHIF_CRC_ERROR = 0x04,
            TASK_FLASH_FLASHIF_RECORD_ERROR = 0x05,
            TASK_FLASH_FLASHIF_EMPTY = 0x06,
            TASK_FLASH_FLASHIF_PROTECTION_ERRROR = 0x07,
            TASK_FLASH_INVALID_ADDRESS = 0x08,
            TASK_FLASH_INVALID_LENGTH = 0x09,
            TASK_FLASH_INVALID_MAGIC_WORD = 0x0A,
            TASK_FLASH_BANK_NOT_ERASED = 0x0B,
            TASK_FLASH_ACCESS_DENIED = 0x0C,
            TASK_FLASH_OPERATION_IN_PROGRESS = 0x0D
        }

        public enum MISCCfm_Status
        {
            TASK_MISC_CFM_SUCCESS = 0x00,
            TASK_MISC_CFM_FAILURE = 0x01,
            TASK_MISC_ACCESS_DENIED = 0x02,
            TASK_MISC_NVS_READ_BUSY = 0x03,
            TASK_MISC_NOT_READY = 0x04,
            TASK_MISC_NOT_PRESENT = 0x05,
        }

        /// <summary>
        /// Fixed six-byte frame: 0x10, then 0x01, which equals
        /// FlashSubtaskIDs.TASK_FLASH_ERASE_INACTIVE_BANK, then four constant trailing bytes.
        /// </summary>
        public static byte[] GetEraseInactiveBankFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x01, 0xfa, 0xf5, 0x0c, 0xde };
            return msg;
        }
        /// <summary>
        /// Same layout as the erase frame, but the second byte is 0x05, which equals
        /// TASK_FLASH_FLIP_FLASH_BANKS, followed by the same four trailing bytes.
        /// </summary>
        public static byte[] GetFlipBankFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x05, 0xfa, 0xf5, 0x0c, 0xde };
            return msg;
        }
        public static byte[] GetInactiveBankCrcFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x04 };
            return msg;
        }

        /// <summary>
        /// Layout: 0x10, 0x02, 0xFF, a four-byte big-endian address, a one-byte length, then the
        /// data. For example, addr 0x08020000 with 4 data bytes gives 10 02 FF 08 02 00 00 04
        /// followed by the 4 bytes, 12 in all. The length byte keeps only the low 8 bits of
        /// data.Count. A null list throws before anything is built.
        /// </summary>
        public static byte[] GetWriteInactiveBankFrame(uint addr, List<byte> data)
        {
            byte[] msg = new byte[data.Count + 8];
            msg[0] = 0x10;
            msg[1] = 0x02;
            msg[2] = 0xff;
            msg[3] = (byte)(addr >> 24);
            msg[4] = (byte)(addr >> 16);
            msg[5] = (byte)(addr >> 8);
            msg[6] = (byte)(addr);
            msg[7] = (byte)data.Count;
            Array.Copy(data.ToArray(), 0, msg, 8, data.Count);
            return msg;
        }


        /// <summary>
        /// The RTX firmware-update builders share the prefix 0x10, 0x14, which equals
        /// TASK_RTX_SEND_FWU_PACKET. The 16-bit primitive ID follows, written with element [1]
        /// before [0]. On a little-endian host this puts the high byte first.
        /// </summary>
        public static byte[] GetRtxFwuSetFeatureReqFrame(byte features)
        {
            byte[] subtask_id = BitConverter.GetBytes((Int16)RtxFwUpdater.FwuPrimitives.API_FWU_SET_FEATURES_REQ);
            byte[] msg = new byte[] { 0x10, 0x14, subtask_id[1], subtask_id[0], features };
            return msg;
        }

        public static byte[] GetRtxFwuEnableReqFrame(byte enable, byte features)
        {
            byte[] subtask_id = BitConverter.GetBytes((Int16)RtxFwUpdater.FwuPrimitives.API_FWU_ENABLE_REQ);
            byte[] msg = new byte[] { 0x10, 0x14, subtask_id[1], subtask_id[0], enable, features };
            return msg;
        }

        /// <summary>
        /// DeviceNr is swapped the same way as the primitive ID, giving a big-endian device number
        /// before the single FwuMode byte.
        /// </summary>
        public static byte[] GetRtxFwuUpdateReqFrame(UInt16 DeviceNr, byte FwuMode)
        {
            byte[] subtask_id = BitConverter.GetBytes((Int16)RtxFwUpdater.FwuPrimitives.API_FWU_UPDATE_REQ);
            byte[] devnr = BitConverter.GetBytes(DeviceNr);
            byte[] msg = new byte[] { 0x10, 0x14, subtask_id[1], subtask_id[0], devnr[1], devnr[0], FwuMode };
            return msg;
        }

        /// <summary>
        /// After the header, LinkDate is appended exactly as given, with no reordering. PrvContext
        /// and RangesCount are each reversed from BitConverter order, so they are big-endian on a
        /// little-endian host. The loop then adds one start/size pair per range.
        /// </summary>
        public static byte[] GetRtxFwuUpdateResFrame(UInt16 DeviceNr, byte[] LinkDate, uint PrvContext, uint RangesCount, ApiFwuRangeType[] Ranges)
        {
            byte[] subtask_id = BitConverter.GetBytes((Int16)RtxFwUpdater.FwuPrimitives.API_FWU_UPDATE_RES);
            byte[] devnr = BitConverter.GetBytes(DeviceNr);
            byte[] prvContext = BitConverter.GetBytes(PrvContext);
            byte[] rangesCount = BitConverter.GetBytes(RangesCount);
            byte[] msg = new byte[] { 0x10, 0x14, subtask_id[1], subtask_id[0], devnr[1], devnr[0] };
            msg = msg.Concat(LinkDate).ToArray();
            msg = msg.Concat(prvContext.Reverse()).ToArray();
            msg = msg.Concat(rangesCount.Reverse()).ToArray();

            // The loop is bounded by RangesCount, not Ranges.Length. Ranges must hold at least
            // RangesCount entries, or indexing throws IndexOutOfRangeException.
            for (int i = 0; i < RangesCount; i++)
            {
                byte[] startAddress = BitConverter.GetBytes(Ranges[i].StartAddr);
                byte[] rangeSize = BitConverter.GetBytes(Ranges[i].Size);
                msg = msg.Concat(startAddress.Reverse()).ToArray();
                msg = msg.Concat(rangeSize.Reverse()).ToArray();
            }
            return msg;
        }

        public static byte[] GetRtxFwuCrc32ResFrame(UInt16 DeviceNr, uint PrvContext, uint Address, byte CrcSizesCount, ApiFwuCrc32Type[] Crcs)
        {
            byte[] subtask_id = BitConverter.GetBytes((Int16)RtxFwUpdater.FwuPrimitives.API_FWU_CRC32_RES);
            byte[] devnr = BitConverter.GetBytes(DeviceNr);
            byte[] prvContext = BitConverter.GetBytes(PrvContext);
            byte[] address = BitConverter.GetBytes(Address);
            byte[] msg = new byte[] { 0x10, 0x14, subtask_id[1], subtask_id[0], devnr[1], devnr[0] };
            msg = msg.Concat(prvContext.Reverse()).ToArray();
            msg = msg.Concat(address.Reverse()).ToArray();
            // The CRC entry count goes in between the address and the size/CRC pairs. Crcs must
            // hold at least CrcSizesCount entries.
            msg = Util.AddByteToArray(msg, CrcSizesCount);

            for (int i = 0; i < CrcSizesCount; i++)
            {
                byte[] size = BitConverter.GetBytes(Crcs[i].Size);
                byte[] crc = BitConverter.GetBytes(Crcs[i].Crc);
                msg = msg.Concat(size.Reverse()).ToArray();
                msg = msg.Concat(crc.Reverse()).ToArray();
            }
            return msg;
        }

        /// <summary>
        /// DataLength is written as given and is never compared with data.Length. When data is
        /// null, the frame ends after the four-byte length field.
        /// </summary>
        public static byte[] GetRtxFwuGetBlockResFrame(UInt16 DeviceNr, uint PrvContext, uint Address, uint DataLength, byte[] data)
        {
            byte[] subtask_id = BitConverter.GetBytes((Int16)RtxFwUpdater.FwuPrimitives.API_FWU_GET_BLOCK_RES);
            byte[] devnr = BitConverter.GetBytes(DeviceNr);
            byte[] prvContext = BitConverter.GetBytes(PrvContext);
            byte[] address = BitConverter.GetBytes(Address);
            byte[] length = BitConverter.GetBytes(DataLength);
            byte[] msg = new byte[] { 0x10, 0x14, subtask_id[1], subtask_id[0], devnr[1], devnr[0] };
            msg = msg.Concat(prvContext.Reverse()).ToArray();
            msg = msg.Concat(address.Reverse()).ToArray();
            msg = msg.Concat(length.Reverse()).ToArray();
            if (data != null) msg = msg.Concat(data).ToArray();

            return msg;
        }

        /// <summary>
        /// Unlike the other builders, this frame starts with 0x1F instead of 0x10.
        /// </summary>
        public static byte[] GetResetMcuFrame()
        {
            byte[] msg = new byte[] { 0x1F, 0x02 };
            return msg;
        }

        public static byte[] GetMcuFwVersionFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x0F };
            return msg;
        }
        
        public static byte[] GetRtxFwVersionFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x09 };
            return msg;
        }

        /// <summary>
        /// file_size is split big-endian. For example, 0x0012D687 becomes 00 12 D6 87. The
        /// DanteFwFileType value is then cast to a single byte.
        /// </summary>
        public static byte[] GetStartDanteFwUpgradeFrame(uint file_size, DanteFirmwareUpdateHelper.DanteFwFileType file_type)
        {
            byte[] msg = new byte[] { 0x10, 0x06, (byte)(file_size >> 24), (byte)(file_size >> 16),
                                      (byte)(file_size >> 8), (byte)file_size, (byte)(file_type) };
            return msg;
        }

        /// <summary>
        /// The frame always has a fixed size of 131 bytes: 0x10, 0x07, the EndTransmission flag,
        /// then 128 data bytes. A short final chunk stays zero-padded. For example, 50 bytes fill
        /// positions 3 to 52, and 53 to 130 remain 0x00. Data longer than 128 bytes makes
        /// Array.Copy throw ArgumentException. A null array sends an all-zero payload.
        /// </summary>
        public static byte[] GetSendDanteFwPacketFrame(byte[] data, byte EndTransmission)
        {
            byte[] msg = Enumerable.Repeat((byte)0x00, 131).ToArray();      
            msg[0] = 0x10;
            msg[1] = 0x07;
            msg[2] = EndTransmission;
            if (data != null) Array.Copy(data, 0, msg, 3, data.Length);

            return msg;
        }

        public static byte[] GetDanteFwVersionFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x08 };
            return msg;
        }

        /// <summary>
        /// Returns the same two bytes as GetRtxFwVersionFrame. The second byte equals both
        /// TASK_RTX_GET_SW_VERSION and TASK_MISC_GET_AUDINATE_FW_VERSION.
        /// </summary>
        public static byte[] GetAudinateFwVersionFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x09 };
            return msg;
        }

        public static byte[] GetResetDanteFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x0B };
            return msg;
        }

        public static byte[] GetDanteInfoFrame()
        {
            byte[] msg = new byte[] { 0x10, 0x0D };
            return msg;
        }

        /// <summary>
        /// The NOR file builders put 0x10, then a command byte that matches NORSubtaskIDs, then the
        /// file index. Here 0x05 matches TASK_NOR_ERASE_FILE.
        /// </summary>
        public static byte[] GetEraseFileFrame(byte fileIndex)
        {
            byte[] msg = new byte[] { 0x10, 0x05, fileIndex };
            return msg;
        }

        /// <summary>
        /// Same layout as GetWriteInactiveBankFrame, except that byte 2 holds fileIndex instead of
        /// 0xFF and the command byte is 0x03, which equals TASK_NOR_WRITE_FILE. The one-byte length
        /// again keeps only the low 8 bits of data.Count.
        /// </summary>
        public static byte[] GetWriteFileFrame(byte fileIndex, uint addr, List<byte> data)
        {
            byte[] msg = new byte[data.Count + 8];
            msg[0] = 0x10;
            msg[1] = 0x03;
            msg[2] = fileIndex;
            msg[3] = (byte)(addr >> 24);
            msg[4] = (byte)(addr >> 16);
            msg[5] = (byte)(addr >> 8);
            msg[6] = (byte)(addr);
            msg[7] = (byte)data.Count;
            Array.Copy(data.ToArray(), 0, msg, 8, data.Count);
            return msg;
        }

        /// <summary>
        /// The result is an eight-byte request. The read size is a single byte, so one request asks
        /// for at most 255 bytes.
        /// </summary>
        public static byte[] GetReadFileFrame(byte fileIndex, uint addr, byte numBytes)
        {
            byte[] msg = new byte[] { 0x10, 0x04, fileIndex, (byte)(addr >> 24), (byte)(addr >> 16), (byte)(addr >> 8), (byte)(addr), numBytes };

            return msg;
        }

        public static byte[] GetVerifyFileFrame(byte fileIndex)
        {
            byte[] msg = new byte[] { 0x10, 0x06, fileIndex };

            return msg;
        }

        public static byte[] GetCalculateFileCrcFrame(byte fileIndex)
        {
            byte[] msg = new byte[] { 0x10, 0x09, fileIndex };

            return msg;
        }

        /// <summary>
        /// The checksum is packed big-endian after the index. For example, 0xDEADBEEF becomes DE AD
        /// BE EF.
        /// </summary>
        public static byte[] GetWriteFileChecksumFrame(byte fileIndex, uint checksum)
        {
            byte[] msg = new byte[] { 0x10, 0x07, fileIndex, (byte)(checksum >> 24), (byte)(checksum >> 16), (byte)(checksum >> 8), (byte)(checksum) };

            return msg;
        }

        /// <summary>
        /// Same big-endian packing as the checksum frame, but under command 0x08, which equals
        /// TASK_NOR_WRITE_TRUE_FILE_SIZE.
        /// </summary>
        public static byte[] GetWriteTrueFileSizeFrame(byte fileIndex, uint trueFileSize)
        {
            byte[] msg = new byte[] { 0x10, 0x08, fileIndex, (byte)(trueFileSize >> 24), (byte)(trueFileSize >> 16), (byte)(trueFileSize >> 8), (byte)(trueFileSize) };

            return msg;
        }

        public enum NORSubtaskIDs
        {
            TASK_NOR_WRITE_NVS = 0x01,
            TASK_NOR_READ_NVS = 0x02,
            TASK_NOR_WRITE_FILE = 0x03,
            TASK_NOR_READ_FILE = 0x04,
            TASK_NOR_ERASE_FILE = 0x05,
            TASK_NOR_VERIFY_FILE = 0x06,
            TASK_NOR_WRITE_CHECKSUM = 0x07,
            TASK_NOR_WRITE_TRUE_FILE_SIZE = 0x08,
            TASK_NOR_CALCULATE_CRC = 0x09,
            TASK_NOR_WRITE_HW_DESCRIPTOR = 0x0A,
            TASK_NOR_READ_HW_DESCRIPTOR = 0x0B,
            TASK_NOR_ERASE_HW_DESCRIPTOR = 0x0C,
            TASK_NOR_SET_PARAM_PAGE_DEFAULT = 0x0D,
        }

        /// <summary>
        /// Status codes that mirror the NOR task's results. 0xFF stands apart from the sequential
        /// 0x00 to 0x07 values.
        /// </summary>
        public enum NorCfm_Status
        {
            TASK_NOR_CFM_SUCCESS = 0x00,
            TASK_NOR_CFM_FAILURE = 0x01,
            TASK_NOR_CFM_ADDRESS_OUT_OF_BOUNDS = 0x02,
            TASK_NOR_INVALID_LENGTH = 0x03,
            TASK_NOR_ACCESS_DENIED = 0x04,
            TASK_NOR_CFM_INDEX_OUT_OF_BOUNDS = 0x05,
            TASK_NOR_OPERATION_IN_PROGRESS = 0x06,
            TASK_NOR_CRC_FAILURE = 0x07,
            TASK_NOR_QSPI_ERROR = 0xFF,
        }

        /// <summary>
        /// Top-level task numbers 0x01 to 0x05, byte-typed so they can be compared directly with a
        /// frame's task byte.
        /// </summary>
        public enum taskIDs : byte
        {
            TASK_RTX = 0x01,
            TASK_FLASH = 0x02,
            TASK_NOR = 0x03,
            TASK_UI = 0x04,
            TASK_MISC = 0x05,
        }
        /// <summary>
        /// The three type markers are 0x10 for request, 0x80 for confirm and 0xC0 for indication.
        /// The request value 0x10 is the same as the leading byte of most frames built above.
        /// </summary>
        public enum SubtaskIDMasks : byte
        {
            REQ_TYPE_MASK = 0x10,
            CFM_TYPE_MASK = 0x80,
            IND_TYPE_MASK = 0xC0
        }
    }
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Visual styles and the text-rendering default must be set before any window is
            // created. SetCompatibleTextRenderingDefault throws once a window exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Runs the message loop on this STA thread and blocks until Form1 closes.
            Application.Run(new Form1());
        }
    }
}
