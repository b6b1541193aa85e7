/*
 * Updates one file in a device's external NOR flash by exchanging frames through a MIN object, and
 * defines the types that hold firmware files read from a pack. ExtFlashFileUpdater is a chain of
 * confirmation handlers. StartUpdate asks the device for the stored file's CRC, and each later
 * handler sends the frame for the next step (erase, 128-byte writes, checksum, true size, verify)
 * once the previous step succeeds, or reports failure through UpdateFinished. One timer, restarted
 * by every reply, turns a silent device into a failure. Firmware_Pack parses a pack file into a
 * Global_Header followed by Firmware_File entries, each a File_Header_V1 plus its data bytes.
 */
using Mighty.HID;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DalmeTo
{
    /// <summary>
    /// Construct one instance per file, then call StartUpdate. No step variable is kept: each
    /// handler sends the frame for the next step, so the order of steps comes entirely from which
    /// confirmation the device sends back.
    /// </summary>
    class ExtFlashFileUpdater
    {
        /// <summary>
        /// These callbacks are static, so all instances share them and each new constructor
        /// replaces the ones an earlier instance set. SetText and ReportProgress are called with ?.
        /// and may be null, but UpdateFinished is called directly and must be set.
        /// </summary>
        public static SetTextCallback SetText;
        public static ProgressCallback ReportProgress;
        public static UpdateFinishedCallback UpdateFinished;

        /// <summary>
        /// progress is a percentage of the whole update. This class reports 5 at the CRC check, 10
        /// at erase, and 15 to 95 while writing, and each call here passes 2 as color.
        /// </summary>
        public delegate void ProgressCallback(int progress, int color);
        public delegate void SetTextCallback(string text, Color color);
        /// <summary>
        /// passed is true only when the file already matched or verified; every call in this class
        /// passes false for reconnectionRequired.
        /// </summary>
        public delegate void UpdateFinishedCallback(bool passed, bool reconnectionRequired);

        private CalberenDevice calberenDevice;
        private MIN min;
        /// <summary>
        /// Last whole write percentage reported, 0 to 100, kept so progress and text are sent only
        /// when that percentage changes.
        /// </summary>
        public int updateProgress;
        /// <summary>
        /// A single timer guards every step. No SynchronizingObject is set in this class, so
        /// Elapsed is raised on a thread-pool thread and UpdateFinished may run off the UI thread.
        /// </summary>
        System.Timers.Timer timeoutTimer = new System.Timers.Timer();
        BinFirmwareUpdateHelper binFirmwareUpdateHelper;
        Firmware_File File;
        byte fileIndex;

        public ExtFlashFileUpdater(CalberenDevice device, MIN Min, Firmware_File file, SetTextCallback setTextCallback, ProgressCallback progressCallback, UpdateFinishedCallback updateFinished)
        {
            updateProgress = 0;
            calberenDevice = device;
            SetText = setTextCallback;
            ReportProgress = progressCallback;
            UpdateFinished = updateFinished;
            timeoutTimer.Elapsed += OnTimeoutTimerElapsed;
            // The timer starts counting here and the interval then becomes 15 seconds, so if
            // StartUpdate is not called within that time the elapsed handler reports the update as
            // failed.
            timeoutTimer.Enabled = true;
            timeoutTimer.Interval = 15000;
            File = file;
            // The header Destination is offset by FLASH_FILE_0 (4) to get the device file index. A
            // Destination below 4 wraps round in the byte cast; for example, 3 becomes 255.
            fileIndex = (byte)(file.Header.Destination - (uint)DESTINATION.FLASH_FILE_0);
            // The helper hands out the file data in 128-byte chunks with their flash addresses
            // through GetNext, and its percentage through GetProgress, during the write phase.
            binFirmwareUpdateHelper = new BinFirmwareUpdateHelper(file.Data);
            min = Min;
            // Handlers are cleared before these seven are set, so NOR confirmations from the
            // device are routed to this instance's methods.
            min.ClearAllHandlers();
            min.TaskNorEraseFileCfmHandler = NorEraseFileCfmHandler;
            min.TaskNorWriteFileCfmHandler = NorWriteFileCfmHandler;
            min.TaskNorVerifyFileCfmHandler = NorVerifyFileCfmHandler;
            min.TaskNorWriteChecksumCfmHandler = NorWriteChecksumCfmHandler;
            min.TaskNorWriteTrueFileSizeCfmHandler = NorWriteTrueFileSizeCfmHandler;
            min.TaskNorCalculateCrcCfmHandler = NorCalculateCrcCfmHandler;
            min.TaskNorCalculateCrcIndHandler = NorCalculateCrcIndHandler;
        }

        /// <summary>
        /// A success status only acknowledges the request, and the CRC itself arrives in
        /// NorCalculateCrcIndHandler. Any other status skips the comparison and erases the file,
        /// the same path as a CRC mismatch.
        /// </summary>
        public void NorCalculateCrcCfmHandler(byte[] payload, int len_payload)
        {
            // Every reply restarts the countdown with whatever interval the last SetTimeout chose.
            ResetTimeout();
            // Byte 2 of the payload carries the status in each confirmation handler here.
            if (payload[2] != (byte)MinFrameBuilder.NorCfm_Status.TASK_NOR_CFM_SUCCESS)
            {

                SetText?.Invoke("Erasing external flash file " + fileIndex.ToString(), Color.Black);
                var buff = MinFrameBuilder.GetEraseFileFrame(fileIndex);
                // min_send_frame takes the frame length as a byte, so every frame built by
                // MinFrameBuilder and sent here must stay within 255 bytes.
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_NOR, buff, (byte)buff.Length);
                // Erase gets the longest limit of any step; the write phase that follows drops it
                // to 1 second.
                SetTimeout(20000); //20 secs
                ReportProgress?.Invoke(10, 2);
            }
        }

        public void NorCalculateCrcIndHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            byte[] crcInBytes = new byte[4];
            // The four CRC bytes start at payload offset 3. After the reverse, BitConverter on a
            // little-endian host takes payload[3] as the most significant byte, so bytes 12 34 56
            // 78 give 0x12345678.
            Array.Copy(payload, 3, crcInBytes, 0, crcInBytes.Length);
            Array.Reverse(crcInBytes, 0, crcInBytes.Length); //convert from Little Endian to Big Endian
            uint crcInFile = BitConverter.ToUInt32(crcInBytes, 0);
            // crcInFile holds the device's value and crcInFlash the CRC computed here over the
            // whole of File.Data, seeded with 0xFFFFFFFF and inverted at the end.
            uint crcInFlash = (Util.Crc32x(File.Data.ToArray(), 0xFFFFFFFF, (uint)File.Data.Count)) ^ 0xFFFFFFFF;

            // A mismatch erases the file and starts the full rewrite; a match ends with success
            // without writing anything.
            if (crcInFile != crcInFlash)
            {
                SetText?.Invoke("Erasing external flash file " + fileIndex.ToString(), Color.Black);
                var buff = MinFrameBuilder.GetEraseFileFrame(fileIndex);
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_NOR, buff, (byte)buff.Length);
                SetTimeout(20000); //20 secs
                ReportProgress?.Invoke(10, 2);
            }
            else
            {
                SetText?.Invoke("External flash file " + fileIndex.ToString() + " is up to date", Color.Black);
                // Stopping the timer before reporting keeps the elapsed handler from reporting a
                // failure after this success.
                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }
        }

        /// <summary>
        /// On success the first chunk is taken from the helper and written, which starts the chain
        /// that NorWriteFileCfmHandler continues. On failure the update ends at once, with no
        /// retry.
        /// </summary>
        public void NorEraseFileCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            var responseStatus = payload[2];
            if (responseStatus == (byte)MinFrameBuilder.NorCfm_Status.TASK_NOR_CFM_SUCCESS) //Erase passed
            {
                SetText?.Invoke("External flash file erase finished! Status: " + ((MinFrameBuilder.NorCfm_Status)responseStatus).ToString(), Color.Black);
                BinFirmwareUpdateHelper.ProgramDataStruct dataToProgram = binFirmwareUpdateHelper.GetNext(128);
                var buff = MinFrameBuilder.GetWriteFileFrame(fileIndex, dataToProgram.FlashAddrToProgram, dataToProgram.DataToProgram);
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_NOR, buff, (byte)buff.Length);
                // This 1-second interval also covers every write chunk and the checksum and
                // true-size steps, because their handlers only restart the timer without changing
                // its interval.
                SetTimeout(1000); //1 sec
            }
            else
            {
                // Failure ends the update here; UpdateFinished is called before the message is
                // shown in this handler.
                timeoutTimer.Stop();
                UpdateFinished(false, false);
                SetText?.Invoke("External flash file erase failed! Status: " + ((MinFrameBuilder.NorCfm_Status)responseStatus).ToString(), Color.Red);
            }
        }

        /// <summary>
        /// Each success confirmation pulls the next chunk from the helper. A null DataToProgram
        /// means every chunk has been written, and the handler switches to sending the file
        /// checksum.
        /// </summary>
        public void NorWriteFileCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            var responseStatus = payload[2];
            if (responseStatus == (byte)MinFrameBuilder.NorCfm_Status.TASK_NOR_CFM_SUCCESS) //Write passed
            {
                BinFirmwareUpdateHelper.ProgramDataStruct dataToProgram = binFirmwareUpdateHelper.GetNext(128);
                if (dataToProgram.DataToProgram != null)
                {
                    // Sending only when the whole percent changes keeps a file of many chunks from
                    // producing a UI update per chunk.
                    if (updateProgress != binFirmwareUpdateHelper.GetProgress())
                    {
                        updateProgress = binFirmwareUpdateHelper.GetProgress();
                        // Write progress is mapped onto 15 to 95 of the overall bar: 0% gives 15,
                        // 50% gives 55 and 100% gives 95, with the int cast dropping any fraction,
                        // such as 33 × 0.8 + 15 = 41.4 giving 41.
                        ReportProgress?.Invoke((int)(updateProgress * 0.8 + 15), 2);
                        SetText?.Invoke("Writing " + updateProgress.ToString() + "%", Color.Black);
                    }
                    var buff = MinFrameBuilder.GetWriteFileFrame(fileIndex, dataToProgram.FlashAddrToProgram, dataToProgram.DataToProgram);
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_NOR, buff, (byte)buff.Length);
                }
                else
                {
                    SetText?.Invoke("Writing file checksum", Color.Black);
                    // The checksum is the same inverted CRC over the whole file that
                    // NorCalculateCrcIndHandler compares against the device's value when this file
                    // is next checked.
                    var buff = MinFrameBuilder.GetWriteFileChecksumFrame(fileIndex, (Util.Crc32x(File.Data.ToArray(), 0xFFFFFFFF, (uint)File.Data.Count)) ^ 0xFFFFFFFF);
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_NOR, buff, (byte)buff.Length);
                }
            }
            else
            {
                SetText?.Invoke("Writing data to external flash file failed! Status: " + ((MinFrameBuilder.NorCfm_Status)responseStatus).ToString(), Color.Red);
                timeoutTimer.Stop();
                UpdateFinished(false, false);
            }
        }

        /// <summary>
        /// Final step of the rewrite. Success here and an up-to-date CRC are the only two paths
        /// that report the update as passed.
        /// </summary>
        public void NorVerifyFileCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            var responseStatus = payload[2];
            if (responseStatus == (byte)MinFrameBuilder.NorCfm_Status.TASK_NOR_CFM_SUCCESS)
            {
                SetText?.Invoke("External flash file update finished", Color.Black);
                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }
            else
            {
                SetText?.Invoke("Writing file to external flash failed! Status: " + ((MinFrameBuilder.NorCfm_Status)responseStatus).ToString(), Color.Red);
                timeoutTimer.Stop();
                UpdateFinished(false, false);
            }
        }

        /// <summary>
        /// After the checksum is stored, the file's byte count is written next, and only after that
        /// is the file verified.
        /// </summary>
        public void NorWriteChecksumCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            var responseStatus = payload[2];
            if (responseStatus == (byte)MinFrameBuilder.NorCfm_Status.TASK_NOR_CFM_SUCCESS)
            {
                SetText?.Invoke("Writing true file size", Color.Black);
                // File.Data.Count is used rather than File.Header.File_Size; for files read by
                // Firmware_Pack the two are equal, since the data is cut to exactly File_Size
                // bytes.
                var buff = MinFrameBuilder.GetWriteTrueFileSizeFrame(fileIndex, (uint)File.Data.Count);
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_NOR, buff, (byte)buff.Length);
            }
            else
            {
                SetText?.Invoke("Writing file checksum failed! Status: " + ((MinFrameBuilder.NorCfm_Status)responseStatus).ToString(), Color.Red);
                timeoutTimer.Stop();
                UpdateFinished(false, false);
            }
        }

        /// <summary>
        /// On success the verify request is sent with a 3-second limit, and the device's answer
        /// arrives in NorVerifyFileCfmHandler.
        /// </summary>
        public void NorWriteTrueFileSizeCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            var responseStatus = payload[2];
            if (responseStatus == (byte)MinFrameBuilder.NorCfm_Status.TASK_NOR_CFM_SUCCESS)
            {
                SetText?.Invoke("Verifying file", Color.Black);
                var buff = MinFrameBuilder.GetVerifyFileFrame(fileIndex);
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_NOR, buff, (byte)buff.Length);
                SetTimeout(3000); //3 sec
            }
            else
            {
                SetText?.Invoke("Writing true file size failed! Status: " + ((MinFrameBuilder.NorCfm_Status)responseStatus).ToString(), Color.Red);
                timeoutTimer.Stop();
                UpdateFinished(false, false);
            }
        }

        /// <summary>
        /// Entry point. It asks the device to compute the CRC of the stored file, and the replies
        /// go to NorCalculateCrcCfmHandler and NorCalculateCrcIndHandler. The 10-second limit
        /// covers both replies, since each one only restarts it.
        /// </summary>
        public void StartUpdate()
        {
            SetText?.Invoke("Checking CRC for external flash file " + fileIndex.ToString(), Color.Black);
            var buff = MinFrameBuilder.GetCalculateFileCrcFrame(fileIndex);
            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_NOR, buff, (byte)buff.Length);
            SetTimeout(10000); //10 secs
            ReportProgress?.Invoke(5, 2);
        }

        /// <summary>
        /// Stopping before changing Interval and then starting gives the new step a full countdown
        /// from now, rather than the remainder of the previous one.
        /// </summary>
        private void SetTimeout(double interval)
        {
            timeoutTimer.Stop();
            timeoutTimer.Interval = interval;
            timeoutTimer.Start();
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown from zero with the current Interval, so a
        /// device that keeps replying in time never times out, however long the whole write takes.
        /// </summary>
        private void ResetTimeout()
        {
            timeoutTimer.Stop();
            timeoutTimer.Start();
        }

        /// <summary>
        /// Stopping first matters because AutoReset, left at its default of true, would otherwise
        /// raise Elapsed again every interval and report failure repeatedly. The failure is
        /// reported without any SetText message.
        /// </summary>
        private void OnTimeoutTimerElapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            //file update timed out
            timeoutTimer.Stop();
            UpdateFinished(false, false);
        }
    }

    /// <summary>
    /// Global file header from Nuclues Manager
    /// </summary>
    public class Global_Header
    {
        /// <summary>
        /// Construct
        /// </summary>
        /// <param name="Format">Format</param>
        /// <param name="Size">Size</param>
        public Global_Header(uint Format, uint Size)
        {
            // The parameters come Format first, but the byte layout puts Size first; the named
            // properties keep the two apart.
            this.Header_Size = Size;
            this.Header_Format = Format;
        }

        public Global_Header(byte[] data)
        {
            // Reads an 8-byte header, Header_Size from bytes 0 to 3 and Header_Format from bytes 4
            // to 7, in the host's byte order. data must hold at least 8 bytes, or BitConverter
            // throws.
            this.Header_Size = BitConverter.ToUInt32(data, 0);
            this.Header_Format = BitConverter.ToUInt32(data, 4);
        }

        public Global_Header()
        {
            this.Header_Size = 0;
            this.Header_Format = 0;
        }

        /// <summary>
        /// Header_Format
        /// </summary>
        public uint Header_Format { get; set; }

        /// <summary>
        /// Header_Size
        /// </summary>
        public uint Header_Size { get; set; }

        /// <summary>
        /// GetBytes
        /// </summary>
        /// <returns>bytes</returns>
        public List<Byte> GetBytes()
        {
            // Writes Size then Format, the order the byte constructor reads, so the 8 bytes
            // round-trip.
            List<Byte> data_bytes = new List<Byte>();
            data_bytes.AddRange(BitConverter.GetBytes(this.Header_Size));
            data_bytes.AddRange(BitConverter.GetBytes(this.Header_Format));
            return data_bytes;
        }
    }

    /// <summary>
    /// File header V1
    /// </summary>
    public class File_Header_V1
    {
        /// <summary>
        /// Header_Length
        /// </summary>
        public const UInt32 Header_Length = 0x200;

        /// <summary>
        /// Reserved_Length
        /// </summary>
        public const UInt32 Reserved_Length = 0xD0;

        /// <summary>
        /// Name_Length
        /// </summary>
        public const UInt32 Name_Length = 0x100;

        /// <summary>
        /// reserved
        /// </summary>
        public readonly byte[] Reserved = new byte[Reserved_Length];

        /// <summary>
        /// Name
        /// </summary>
        public byte[] Name = new byte[Name_Length];

        /// <summary>
        /// Creator
        /// </summary>
        /// <param name="file_name"></param>
        /// <param name="file_size"></param>
        /// <param name="file_crc"></param>
        /// <param name="generation"></param>
        /// <param name="product_type"></param>
        /// <param name="mcu_type"></param>
        /// <param name="channel_count"></param>
        /// <param name="destination"></param>
        /// <param name="protocol"></param>
        /// <param name="major_version"></param>
        /// <param name="minor_version"></param>
        /// <param name="bug_fix_version"></param>
        /// <param name="build_version"></param>
        public File_Header_V1(string file_name, uint file_size, uint file_crc, uint generation, uint product_type, uint mcu_type, uint channel_count, uint destination, uint protocol, uint major_version, uint minor_version, uint bug_fix_version, uint build_version)
        {
            // The fixed layout adds up to Header_Length: twelve 4-byte fields take 48 bytes,
            // Reserved (0xD0, 208) brings the total to 256, and Name (0x100, 256) ends it at
            // 0x200, which is 512.
            File_Size = file_size;
            File_CRC = file_crc;
            Generation = generation;
            Product_Type = product_type;
            Mcu_Type = mcu_type;
            Channel_Count = channel_count;
            Destination = destination;
            Protocol = protocol;
            Major_Version = major_version;
            Minor_Version = minor_version;
            Bug_Fix_Version = bug_fix_version;
            Build_Version = build_version;
            this.Reserved = Enumerable.Repeat((byte)0x00, 0xD0).ToArray();
            SetName(file_name);
        }

        /// <summary>
        /// Creator
        /// </summary>
        /// <param name="data">Data</param>
        public File_Header_V1(byte[] data)
        {
            // data must hold at least 512 bytes, because the fields fill offsets 0 to 47 and Name
            // is copied from offsets 256 to 511. The 208 bytes at offset 48 are not read; Reserved
            // is filled with zeros instead.
            this.File_Size = BitConverter.ToUInt32(data, 0);
            this.File_CRC = BitConverter.ToUInt32(data, 4);
            this.Generation = BitConverter.ToUInt32(data, 8);
            this.Product_Type = BitConverter.ToUInt32(data, 12);
            this.Mcu_Type = BitConverter.ToUInt32(data, 16);
            this.Channel_Count = BitConverter.ToUInt32(data, 20);
            this.Destination = BitConverter.ToUInt32(data, 24);
            this.Protocol = BitConverter.ToUInt32(data, 28);
            this.Major_Version = BitConverter.ToUInt32(data, 32);
            this.Minor_Version = BitConverter.ToUInt32(data, 36);
            this.Bug_Fix_Version = BitConverter.ToUInt32(data, 40);
            this.Build_Version = BitConverter.ToUInt32(data, 44);
            this.Reserved = Enumerable.Repeat((byte)0x00, 0xD0).ToArray();
            this.Name = new ArraySegment<byte>(data, 256, 256).ToArray();
        }


        /// <summary>
        /// Empty default constructor
        /// </summary>
        public File_Header_V1()
        {
            this.File_Size = 0;
            this.File_CRC = 0;
            this.Generation = 0;
            this.Product_Type = 0;
            this.Mcu_Type = 0;
            this.Channel_Count = 0;
            this.Destination = 0;
            this.Protocol = 0;
            this.Major_Version = 0;
            this.Minor_Version = 0;
            this.Bug_Fix_Version = 0;
            this.Build_Version = 0;
            this.Reserved = Enumerable.Repeat((byte)0x00, 0xD0).ToArray();
            // An all-zero header, which serializes to 512 zero bytes.
            this.Name = Enumerable.Repeat((byte)0x00, 0x100).ToArray();
        }

        /// <summary>
        /// File_Size
        /// </summary>
        public uint File_Size { get; set; }

        /// <summary>
        /// File_CRC
        /// </summary>
        public uint File_CRC { get; set; }

        /// <summary>
        /// Generation
        /// </summary>
        public uint Generation { get; set; }

        /// <summary>
        /// Product_Type
        /// </summary>
        public uint Product_Type { get; set; }

        /// <summary>
        /// Mcu_Type
        /// </summary>
        public uint Mcu_Type { get; set; }

        /// <summary>
        /// Channel_Count
        /// </summary>
        public uint Channel_Count { get; set; }

        /// <summary>
        /// Destination
        /// </summary>
        public uint Destination { get; set; }

        /// <summary>
        /// Protocol
        /// </summary>
        public uint Protocol { get; set; }

        /// <summary>
        /// Major_Version
        /// </summary>
        public uint Major_Version { get; set; }

        /// <summary>
        /// Minor_Version
        /// </summary>
        public uint Minor_Version { get; set; }

        /// <summary>
        /// Bug_Fix_Version
        /// </summary>
        public uint Bug_Fix_Version { get; set; }

        /// <summary>
        /// Build_Version
        /// </summary>
        public uint Build_Version { get; set; }


        /// <summary>
        /// GetBytes
        /// </summary>
        /// <returns>bytes</returns>
        public List<Byte> GetBytes()
        {
            // Serializes in the order the byte constructor reads. With the arrays at their
            // standard lengths the result is 48 + 208 + 256 = 512 bytes. Name is a public field,
            // so replacing it with an array of another length changes the output size.
            List<Byte> data_bytes = new List<Byte>();
            data_bytes.AddRange(BitConverter.GetBytes(this.File_Size));
            data_bytes.AddRange(BitConverter.GetBytes(this.File_CRC));
            data_bytes.AddRange(BitConverter.GetBytes(this.Generation));
            data_bytes.AddRange(BitConverter.GetBytes(this.Product_Type));
            data_bytes.AddRange(BitConverter.GetBytes(this.Mcu_Type));
            data_bytes.AddRange(BitConverter.GetBytes(this.Channel_Count));
            data_bytes.AddRange(BitConverter.GetBytes(this.Destination));
            data_bytes.AddRange(BitConverter.GetBytes(this.Protocol));
            data_bytes.AddRange(BitConverter.GetBytes(this.Major_Version));
            data_bytes.AddRange(BitConverter.GetBytes(this.Minor_Version));
            data_bytes.AddRange(BitConverter.GetBytes(this.Bug_Fix_Version));
            data_bytes.AddRange(BitConverter.GetBytes(this.Build_Version));
            data_bytes.AddRange(this.Reserved);
            data_bytes.AddRange(this.Name);
            return data_bytes;
        }

        private void SetName(string name)
        {
            // Clears all 256 bytes, then encodes the name as UTF-8 from offset 0, so the unused
            // tail stays zero. Encoding.GetBytes throws ArgumentException if the encoded name
            // needs more than 256 bytes, which can happen with fewer characters when some take
            // several bytes, and a null name throws as well.
            Array.Clear(this.Name, 0, this.Name.Length);
            Encoding.UTF8.GetBytes(name, 0, name.Length, Name, 0);
        }

        private void ClearName(string name)
        {
            Array.Clear(this.Name, 0, this.Name.Length);
        }
    }

    /// <summary>
    /// Fimrware file
    /// </summary>
    public class Firmware_File
    {
        /// <summary>
        /// Creator
        /// </summary>
        /// <param name="header_bytes"></param>
        /// <param name="data_bytes"></param>
        public Firmware_File(byte[] header_bytes, byte[] data_bytes)
        {
            // header_bytes must meet File_Header_V1's 512-byte minimum. Data is copied into a new
            // list and is not checked against Header.File_Size.
            this.Header = new File_Header_V1(header_bytes);
            this.Data = data_bytes.ToList();
        }

        /// <summary>
        /// Creator
        /// </summary>
        /// <param name="header"></param>
        /// <param name="data_bytes"></param>
        public Firmware_File(File_Header_V1 header, byte[] data_bytes)
        {
            // The header object is kept by reference, so later changes to it show through this
            // file.
            this.Header = header;
            this.Data = data_bytes.ToList();
        }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public Firmware_File()
        {
            this.Header = new File_Header_V1();
            this.Data = new List<byte>();
        }

        /// <summary>
        /// Header
        /// </summary>
        public File_Header_V1 Header { get; set; }

        /// <summary>
        /// Data
        /// </summary>
        public List<Byte> Data { get; set; }
    }

    /// <summary>
    /// Firmware pack
    /// </summary>
    public class Firmware_Pack
    {
        public int CurrentFileIndex = 0;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="header"></param>
        public Firmware_Pack(Global_Header header)
        {
            this.Header = header;
            Files = new List<Firmware_File>();
            CurrentFileIndex = 0;
        }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public Firmware_Pack()
        {
            this.Header = new Global_Header();
            Files = new List<Firmware_File>();
            CurrentFileIndex = 0;
        }

        /// <summary>
        /// IIN file constructor
        /// </summary>
        /// <param name="File_Path"></param>
        /// <param name="printCallback"></param>
        public Firmware_Pack(string File_Path, Action<string> printCallback)
        {
            this.Header = new Global_Header();
            Files = new List<Firmware_File>();
            CurrentFileIndex = 0;

            // Expected layout: an 8-byte Global_Header, then one block per file made of
            // Header_Size header bytes followed by that header's File_Size data bytes. For a
            // single 1000-byte file with Header_Size 512, the pack is 1520 bytes and index moves 8
            // → 520 → 1520.
            int index = 0;

            // A path that does not exist is not reported: the pack stays empty, with an all-zero
            // header and no message.
            if (System.IO.File.Exists(File_Path))
            {
                byte[] file_bytes = System.IO.File.ReadAllBytes(File_Path);

                // Read out the global header if we haven't already
                if ((file_bytes.Length - index) >= 8)
                {
                    // Global header
                    byte[] header_bytes = new ArraySegment<byte>(file_bytes, index, 8).ToArray();
                    this.Header = new Global_Header(header_bytes);
                    index += 8;

                    while (index < file_bytes.Length)
                    {
                        // Read out the file header
                        if ((file_bytes.Length - index) >= this.Header.Header_Size)
                        {
                            // The file header
                            byte[] file_header_bytes = new ArraySegment<byte>(file_bytes, index, (int)this.Header.Header_Size).ToArray();
                            index += (int)this.Header.Header_Size;
                            File_Header_V1 file_header = new File_Header_V1(file_header_bytes);

                            // Read out the file data
                            if ((file_bytes.Length - index) >= file_header.File_Size)
                            {
                                // The file data
                                byte[] file_data_bytes = new ArraySegment<byte>(file_bytes, index, (int)file_header.File_Size).ToArray();
                                index += (int)file_header.File_Size;

                                Firmware_File file = new Firmware_File(file_header, file_data_bytes);

                                this.Files.Add(file);
                            }
                            else
                            {
                                // Each format error prints its details through printCallback
                                // before throwing ArgumentException, so a partly read pack is
                                // never returned to the caller.
                                printCallback("Error reading file data.");
                                printCallback("Expected " + file_header.File_Size + " bytes, got " + (uint)(file_bytes.Length - index));
                                throw new ArgumentException("Error reading file data");
                            }
                        }
                        else
                        {
                            printCallback("Error reading file header.");
                            printCallback("Expected " + this.Header.Header_Size + " bytes, got " + (uint)(file_bytes.Length - index));
                            throw new ArgumentException("Error reading file file header");
                        }
                    }
                }
                else
                {
                    printCallback("Error reading global header.");
                    printCallback("Expected 8 bytes, got " + (uint)(file_bytes.Length - index));
                    throw new ArgumentException("Error reading global file header");
                }

                if (index != file_bytes.Length)
                {
                    printCallback("Exiting import before reaching end of file. Current position " + index);
                    throw new ArgumentException("Constructor exited before end of file");
                }

                printCallback("Imported " + File_Path);
            }
        }

        /// <summary>
        /// Header
        /// </summary>
        public Global_Header Header { get; set; }

        /// <summary>
        /// Files
        /// </summary>
        public List<Firmware_File> Files { get; set; }

        /// <summary>
        /// Adds new firmware file to firmware pack
        /// </summary>
        /// <param name="file"></param>
        public void Add(Firmware_File file)
        {
            // Appends as given, with no check for a repeated destination or file.
            Files.Add(file);
        }
    }
}
