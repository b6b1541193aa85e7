/*
 * Runs a firmware update of a module reached through a MIN link. The constructor parses the
 * firmware file, makes SendFwuPacketIndHandler the MIN handler and starts a timeout timer, and
 * StartUpdate sends the first request. Every later packet goes through that handler, which
 * switches on the primitive type and moves two state fields: a probe phase that enables the
 * device, stores its image info in fwu_device and disables it, then an update phase that checks
 * the file against that info, requests the update, serves block and CRC requests from the parsed
 * file and handles completion. Status and progress go out through static delegates, and
 * UpdateFinished reports success or failure when the module completes, when the file's stamp
 * equals the device's, when the file does not match, or when the timer elapses. Fields such as
 * crc_addr, crc_complete, progress and prevpct carry state from one packet to the next, so one
 * instance must see the packets of one session in the order the module sends them.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

namespace DalmeTo
{
    class RtxFwUpdater
    {       
        // Delegate for whenever the update status text changes
        public delegate void SetTextCallback(string text, System.Drawing.Color color);
        /// <summary>
        /// The three delegates are static, so every instance shares them and each constructor
        /// overwrites them; the callbacks passed to the most recently built updater receive reports
        /// from any instance.
        /// </summary>
        public static SetTextCallback SetText;

        // Delegate for whenever the update progress changes
        public delegate void ProgressCallback(int progress, int color);
        /// <summary>
        /// The first argument is the overall bar value from 0 to 100, which FwuProgressCallback
        /// builds from the current phase and its percentage.
        /// </summary>
        public static ProgressCallback ReportProgress;

        // Delegate for whenever the update finishes
        public delegate void UpdateFinishedCallback(bool passed, bool reconnectionRequired);
        /// <summary>
        /// Unlike SetText and ReportProgress, this one is invoked without a null check, so the
        /// constructor must receive a non-null delegate. Every call in this class passes false for
        /// reconnectionRequired.
        /// </summary>
        public static UpdateFinishedCallback UpdateFinished;

        private CalberenDevice calberenDevice;
        /// <summary>
        /// MIN link whose Ctx is passed by reference to every min_send_frame call; its handlers are
        /// replaced in the constructor.
        /// </summary>
        private MIN min;

        // Update code start
        public int updateProgress = 0;

        /// <summary>
        /// Replaced in the constructor by the parsed file, which supplies the block list, the image
        /// type, the device id and the time stamp used throughout.
        /// </summary>
        private FWU_File fwufile = new FWU_File();
        /// <summary>
        /// Two slots per array, 0 for the main image and 1 for the aux image, filled from notify
        /// messages and read by FwuMatch and by the stamp comparison in the notify case.
        /// </summary>
        private FWU_Device fwu_device = new FWU_Device();
        /// <summary>
        /// Counts silence from the module: each received packet restarts it, and if it elapses the
        /// update is reported as failed.
        /// </summary>
        private System.Timers.Timer timeoutTimer = new System.Timers.Timer();

        public RtxFwUpdater(CalberenDevice device, MIN Min, Firmware_File file, SetTextCallback setTextCallback, ProgressCallback progressCallback, UpdateFinishedCallback updateFinished)
        {
            calberenDevice = device;
            SetText = setTextCallback;
            ReportProgress = progressCallback;
            UpdateFinished = updateFinished;
            timeoutTimer.Elapsed += OnTimeoutTimerElapsed;
            // Enabling starts the timer at once, before StartUpdate; setting Interval on the
            // running timer in the next line restarts the count, so the first timeout is 10 s from
            // construction.
            timeoutTimer.Enabled = true;
            timeoutTimer.Interval = 10000.0;
            // Parses a copy of the firmware bytes; everything the handler sends back about blocks,
            // sizes and CRCs comes from this parsed file.
            fwufile = FWU_File_Operations.fwu_open(file.Data.ToArray());
            min = Min;

            // Clear firmware update defined handlers and use the one specific for RTX Firmware Update
            min.ClearAllHandlers();
            min.TaskRtxSendFwuPacketIndHandler = new MIN.MinResponseHandler(SendFwuPacketIndHandler);
        }

        public enum ApiFwuFeaturesType
        {
            AFF_STANDARD = 0x0001,
            AFF_MULTI_CRC = 0x0002,
            AFF_CRC32 = 0x0004
        }

        public enum ApiFwuModeType
        {
            AFM_FWU = 0x0000,
            AFM_MAIN = 0x0001,
            AFM_AUX = 0x0010,
            AFM_AUXPACK = 0x0020,
            AFM_UNSPECIFIED = 0x00FF
        }

        public enum ApiFwuProgressType
        {
            AFP_NONE = 0x00,
            AFP_CHECKING = 0x01,
            AFP_ERASING = 0x02,
            AFP_WRITING = 0x03,
            AFP_VERIFYING = 0x04,
            AFP_RESETTING = 0x05,
            AFP_DONE = 0x06
        }

        /// <summary>
        /// Members without an explicit value take the previous value plus one, which is what the
        /// trailing hex comments show. The handler compares these with the 16-bit type read at
        /// payload offset 2.
        /// </summary>
        public enum FwuPrimitives
        {
            // AFU primitives
            API_FWU_ENABLE_REQ = (0x4F << 8),                       /* 0x4F00 */
            API_FWU_ENABLE_CFM,                                     /* 0x4F01 */
            API_FWU_DEVICE_NOTIFY_IND,                              /* 0x4F02 */
            API_FWU_UPDATE_REQ,                                     /* 0x4F03 */
            API_FWU_UPDATE_CFM,                                     /* 0x4F04 */
            API_FWU_UPDATE_IND,                                     /* 0x4F05 */
            API_FWU_UPDATE_RES,                                     /* 0x4F06 */
            API_FWU_GET_BLOCK_IND,                                  /* 0x4F07 */
            API_FWU_GET_BLOCK_RES,                                  /* 0x4F08 */
            API_FWU_GET_CRC_IND,                                    /* 0x4F09 */
            API_FWU_GET_CRC_RES,                                    /* 0x4F0A */
            API_FWU_COMPLETE_IND,                                   /* 0x4F0B */
            API_FWU_STATUS_IND,                                     /* 0x4F0C */
            API_FWU_MULTI_CRC_IND,                                  /* 0x4F0D */
            API_FWU_MULTI_CRC_RES,                                  /* 0x4F0E */
            API_FWU_SET_FEATURES_REQ = (0x4F << 8) | 0x10,         /* 0x4F10 */
            API_FWU_SET_FEATURES_CFM,                               /* 0x4F11 */
            API_FWU_GET_FEATURES_REQ,                               /* 0x4F12 */
            API_FWU_GET_FEATURES_CFM,                               /* 0x4F13 */
            API_FWU_CRC32_IND,                                      /* 0x4F14 */
            API_FWU_CRC32_RES,                                      /* 0x4F15 */
            API_FWU_PROGRESS_IND,                                   /* 0x4F16 */
            API_FWU_STATUS_EXT_IND = (0x4F << 8) | 0x19            /* 0x4F19 */
        }

        /// <summary>
        /// The probe phase moves ENABLE, INFO, DISABLE, END as the handler receives the matching
        /// confirmations and status messages.
        /// </summary>
        public enum FwuProbeState
        {
            FWU_PROBE_STATE_END = 0,
            FWU_PROBE_STATE_SET_FEAT,
            FWU_PROBE_STATE_ENABLE,
            FWU_PROBE_STATE_INFO,
            FWU_PROBE_STATE_DISABLE
        }

        /// <summary>
        /// The update phase moves ENABLE, INFO, START, CHECKING and back to END; DISABLE is set
        /// when a status message arrives while still in INFO.
        /// </summary>
        public enum FwuUpdateState
        {
            FWU_UPDATE_STATE_END = 0,
            FWU_UPDATE_STATE_ENABLE,
            FWU_UPDATE_STATE_INFO,
            FWU_UPDATE_STATE_START,
            FWU_UPDATE_STATE_CHECKING,
            FWU_UPDATE_STATE_DISABLE
        }

        /// <summary>
        /// Set by FwuMatch at the end of probing. MATCH_INVALID aborts the update, and MATCH_EQUAL
        /// changes how checking progress is mapped onto the bar.
        /// </summary>
        public enum FwuFileMatch
        {
            MATCH_INVALID = -1,
            MATCH_EQUAL = 0,
            MATCH_OLDER,
            MATCH_NEWER
        }

        /// <summary>
        /// The numeric values index the stateStr array in FwuProgressCallback, so this order must
        /// match that array.
        /// </summary>
        public enum FwuUpdateProgressState
        {
            UPDATE_PENDING = 0,
            UPDATE_CHECKING,
            UPDATE_ERASING,
            UPDATE_WRITING,
            UPDATE_VERIFYING
        }

        /// <summary>
        /// The values double as slot indexes into the fwu_device arrays and are compared with
        /// fwufile.image_type.
        /// </summary>
        public enum ImageType
        {
            IMAGE_MAIN = 0,
            IMAGE_AUX = 1
        }

        FwuProbeState fwuProbeState = FwuProbeState.FWU_PROBE_STATE_END;
        FwuUpdateState fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_END;
        FwuFileMatch match = FwuFileMatch.MATCH_INVALID;
        FwuUpdateProgressState progress = FwuUpdateProgressState.UPDATE_PENDING;
        /// <summary>
        /// Next address for the CRC walk. UPDATE_IND sets it to the lowest block address, CRC32_IND
        /// advances it, and an erase progress message resets it to 0.
        /// </summary>
        uint crc_addr = 0;
        UInt16 DeviceNr = 0;
        /// <summary>
        /// Nonzero once the CRC walk has run past the last block of the file; COMPLETE_IND treats
        /// the update as passed only when it is set.
        /// </summary>
        UInt32 crc_complete = 0;
        int result = 0;
        UInt32 req_size = 0;
        UInt32 act_size = 0;
        UInt32 crc = 0;
        UInt32 addr = 0;
        /// <summary>
        /// Last percentage reported, used to skip callbacks when a block or CRC request does not
        /// change the rounded percentage.
        /// </summary>
        UInt32 prevpct = 0;
        UInt32 pct = 0;
        UInt32 Size;
        /// <summary>
        /// Shared loop counter; in the CRC32 case its value after the loop is the number of CRC
        /// entries sent back.
        /// </summary>
        int i = 0;

        /// <summary>
        /// MIN handler for every packet of the session. Bytes 2 and 3 of the payload hold the
        /// primitive, and the fields of each primitive start at byte 4. Each case reads its fields,
        /// may send a reply frame and moves the probe or update state; any primitive not listed
        /// only restarts the timeout.
        /// </summary>
        public void SendFwuPacketIndHandler(byte[] payload, int len_payload)
        {
            Int16 type;
            UInt32 startAddr = 0;
            UInt32 startTotalAddr = 0;
            byte status;
            ApiFwuRangeType[] updateBlock = null;
            UInt32 startReqAddr;
            byte[] block;

            // Reset timeout on any packet received
            ResetTimeout();

            // BitConverter reads in the machine's byte order, which on the usual little-endian
            // platforms matches the little-endian layout this parsing assumes.
            type = BitConverter.ToInt16(payload, 2);
            switch (type)
            {
                // Reply to the set-features request sent by StartUpdate; a zero status at byte 4
                // lets probing continue with an enable request.
                case (short)FwuPrimitives.API_FWU_SET_FEATURES_CFM:
                    {
                        if (payload[4] == 0)
                        {
                            byte[] frame = MinFrameBuilder.GetRtxFwuEnableReqFrame(1, 0x07);
                            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, frame, (byte)frame.Length);
                            fwuProbeState = FwuProbeState.FWU_PROBE_STATE_ENABLE;
                        }
                        else
                        {
                            // A nonzero status ends probing here, and nothing is sent, so the
                            // session ends only when the timeout elapses.
                            fwuProbeState = FwuProbeState.FWU_PROBE_STATE_END;
                        }
                        break;
                    }
                // One primitive confirms three different requests: the first enable while probing,
                // the disable that ends probing, and the re-enable that starts the update phase.
                // The probe and update states tell them apart.
                case (short)FwuPrimitives.API_FWU_ENABLE_CFM:
                    {
                        byte[] frame;
                        status = payload[4];
                        if (status == 0 && fwuProbeState == FwuProbeState.FWU_PROBE_STATE_ENABLE)
                        {
                            fwuProbeState = FwuProbeState.FWU_PROBE_STATE_INFO;
                        }
                        else if (fwuProbeState == FwuProbeState.FWU_PROBE_STATE_DISABLE)
                        {
                            fwuProbeState = FwuProbeState.FWU_PROBE_STATE_END;
                            // The file is checked against the collected device info only when the
                            // update phase has not already started its enable.
                            if (fwuUpdateState != FwuUpdateState.FWU_UPDATE_STATE_ENABLE)
                            {
                                match = FwuMatch(fwu_device, fwufile);
                                if (match == FwuFileMatch.MATCH_INVALID)
                                {
                                    SetText?.Invoke("RTX firmware file does not match the selected device", System.Drawing.Color.Red);
                                    ReportProgress?.Invoke(100, 0);
                                    fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_END;
                                    fwuProbeState = FwuProbeState.FWU_PROBE_STATE_END;
                                    timeoutTimer.Stop();
                                    // A file that fits neither image slot ends the session at once
                                    // as failed, before any update request is sent.
                                    UpdateFinished(false, false);
                                }
                                else
                                {
                                    // The module is enabled again, this time for the update
                                    // itself.
                                    fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_ENABLE;
                                    frame = MinFrameBuilder.GetRtxFwuEnableReqFrame(1, 0x07);
                                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, frame, (byte)frame.Length);
                                }
                            }
                        }

                        // Traced for the disable confirmation with status 0: the update state set
                        // to ENABLE just above becomes INFO here, before the re-enable is
                        // confirmed, and that later confirmation finds INFO and keeps it.
                        if (status == 0 && (fwuUpdateState == FwuUpdateState.FWU_UPDATE_STATE_ENABLE || fwuUpdateState == FwuUpdateState.FWU_UPDATE_STATE_INFO))
                        {
                            fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_INFO;
                            break;
                        }

                        // A nonzero status or a confirmation in any other state leaves the update
                        // phase at END.
                        fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_END;
                        break;
                    }
                // Device info message. Fixed offsets: mode at 4, device number at 5, chip id at 7,
                // info offset at 11, info id at 15, five link-date bytes at 16, range start at 21
                // and range size at 25.
                case (short)FwuPrimitives.API_FWU_DEVICE_NOTIFY_IND:
                    {
                        byte mode;
                        UInt32 chipId;
                        byte infoId;
                        byte[] linkDate_ = new byte[5];
                        UInt32 startAddr_ = 0;
                        UInt32 rangeSize_ = 0;
                        byte[] data_ = new byte[15];

                        // fwu = 0x01
                        mode = payload[4];
                        // Stored in the field because later replies such as UPDATE_RES and
                        // GET_BLOCK_RES carry the device number back.
                        DeviceNr = BitConverter.ToUInt16(payload, 5);
                        chipId = BitConverter.ToUInt32(payload, 7);
                        startAddr = BitConverter.ToUInt32(payload, 11);
                        infoId = payload[15];
                        Array.Copy(payload, 16, linkDate_, 0, linkDate_.Count());
                        startAddr_ = BitConverter.ToUInt32(payload, 21);
                        rangeSize_ = BitConverter.ToUInt32(payload, 25);
                        Array.Copy(payload, 32, data_, 0, 15);

                        // Only messages with mode 1 for device 0 are used to store info or to
                        // request the update.
                        if (mode == 1 && DeviceNr == 0)
                        {
                            // Info ids below 48 belong to the main image and 48 or more to the aux
                            // image. For example, with a main-image file an info id of 12 in the
                            // INFO state triggers the update request, while an id of 50 is only
                            // stored.
                            if (fwuUpdateState == FwuUpdateState.FWU_UPDATE_STATE_INFO && 
                                (fwufile.image_type == (byte)ImageType.IMAGE_MAIN && infoId < 48 || fwufile.image_type == (byte)ImageType.IMAGE_AUX && infoId >= 48))
                            {
                                // Starting the update ends the handling of this message, so the
                                // stamp check below is skipped for it.
                                byte[] frame = MinFrameBuilder.GetRtxFwuUpdateReqFrame(DeviceNr, infoId);
                                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, frame, (byte)frame.Length);
                                fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_START;
                                break;
                            }

                            UInt16 index;
                            // The same 48 split chooses the fwu_device slot the info is written
                            // to.
                            if (infoId < 48)
                                index = 0;
                            else
                                index = 1;

                            fwu_device.device_id[index] = chipId;
                            fwu_device.info_offset[index] = startAddr;
                            // The five link-date bytes become a time stamp so they can be compared
                            // with fwufile.time_stamp.
                            fwu_device.time_stamp[index] = Util.linkdate2timestamp(linkDate_);
                            fwu_device.range_start[index] = startAddr_;
                            fwu_device.range_size[index] = rangeSize_;
                        }

                        // This runs for every notify message, including ones sent while probing.
                        // The file's stamp is compared with the slot of its own image kind, 0 for
                        // the main image and 1 for the aux image.
                        if (fwufile.time_stamp == fwu_device.time_stamp[fwufile.image_type])
                        {
                            // Equal stamps finish the session as passed without writing anything.
                            SetText?.Invoke("RTX firmware is up to date", System.Drawing.Color.Black);
                            // Sent with 0 as its first argument, like the disable requests that
                            // end probing.
                            byte[] frame = MinFrameBuilder.GetRtxFwuEnableReqFrame(0, 0x07);
                            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, frame, (byte)frame.Length);
                            fwuProbeState = FwuProbeState.FWU_PROBE_STATE_END;
                            fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_END;
                            timeoutTimer.Stop();
                            UpdateFinished(true, false);
                        }
                        else
                        {
                            // Different stamps lead to this request to the module.
                            byte[] frame = MinFrameBuilder.GetRtxFwuUpdateReqFrame(0x00, 0xff);
                            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, frame, (byte)frame.Length);
                        }

                        break;
                    }
                // Status message that closes an info round. While probing, or in the update INFO
                // state, it makes the handler send a disable request; once the update has started
                // it only reports the pending state.
                case (short)FwuPrimitives.API_FWU_STATUS_IND:
                    {
                        if (fwuProbeState == FwuProbeState.FWU_PROBE_STATE_INFO)
                        {
                            byte[] frame = MinFrameBuilder.GetRtxFwuEnableReqFrame(0, 0);
                            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, frame, (byte)frame.Length);
                            fwuProbeState = FwuProbeState.FWU_PROBE_STATE_DISABLE;
                        }

                        if (fwuUpdateState == FwuUpdateState.FWU_UPDATE_STATE_INFO)
                        {
                            byte[] frame = MinFrameBuilder.GetRtxFwuEnableReqFrame(0, 0);
                            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, frame, (byte)frame.Length);
                            fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_DISABLE;
                        }

                        if (fwuUpdateState == FwuUpdateState.FWU_UPDATE_STATE_START)
                        {
                            FwuProgressCallback(FwuUpdateProgressState.UPDATE_PENDING, 0);
                            // Restarts the timeout with 10 s once the module has accepted the
                            // update.
                            SetTimeout(10000);
                        }
                        break;
                    }
                // The module asks for the update ranges. The reply lists every file block with its
                // address and size together with the file's link date.
                case (short)FwuPrimitives.API_FWU_UPDATE_IND:
                    {
                        updateBlock = new ApiFwuRangeType[fwufile.block_count];
                        block = new byte[5];
                        DeviceNr = BitConverter.ToUInt16(payload, 4);

                        // The file's stamp is turned back into the five link-date bytes the reply
                        // carries.
                        Util.timestamp2linkdate(fwufile.time_stamp, block);
                        // Starting at the maximum value makes the loop keep the lowest block
                        // address; blocks at 0x2000 and 0x800 leave crc_addr at 0x800. With no
                        // blocks it stays at the maximum.
                        crc_addr = UInt32.MaxValue;
                        for (i = 0; i < fwufile.block_count; i++)
                        {
                            updateBlock[i].StartAddr = fwufile.data[i].address;
                            updateBlock[i].Size = fwufile.data[i].size;
                            if (updateBlock[i].StartAddr < crc_addr)
                            {
                                crc_addr = updateBlock[i].StartAddr;
                            }
                        }

                        var response = MinFrameBuilder.GetRtxFwuUpdateResFrame(DeviceNr, block, 20, fwufile.block_count, updateBlock);

                        MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, response, (byte)response.Length);

                        // From here the session is driven by block, CRC, progress and completion
                        // messages.
                        fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_CHECKING;

                        break;
                    }
                // The module asks for file data. Fields: device number at 4, an address echoed
                // back at 6, the requested address at 10 and the requested size at 14.
                case (short)FwuPrimitives.API_FWU_GET_BLOCK_IND:
                    {
                        DeviceNr = BitConverter.ToUInt16(payload, 4);
                        startAddr = BitConverter.ToUInt32(payload, 6);
                        startReqAddr = BitConverter.ToUInt32(payload, 10);
                        Size = BitConverter.ToUInt32(payload, 14);
                        // fwu_get_data sets act_size to the number of bytes it returns, which is 0
                        // when the file has no data at that address.
                        block = FWU_File_Operations.fwu_get_data(fwufile, startReqAddr, Size, ref act_size);
                        // A request that falls in a gap moves to the next file block; if that
                        // lookup returns 0, the reply carries 0 bytes.
                        if (act_size == 0)
                        {
                            startReqAddr = FWU_File_Operations.fwu_get_next_block(fwufile, startReqAddr);
                            if (startReqAddr > 0)
                            {
                                block = FWU_File_Operations.fwu_get_data(fwufile, startReqAddr, Size, ref act_size);
                            }
                            else
                            {
                                // With no block after the requested address, the CRC walk is
                                // pointed back to the lookup from address 0.
                                crc_addr = FWU_File_Operations.fwu_get_next_block(fwufile, 0);
                            }
                        }

                        // The reply carries the address actually served, which may differ from the
                        // requested one after a skip over a gap.
                        byte[] frame = MinFrameBuilder.GetRtxFwuGetBlockResFrame(DeviceNr, startAddr, startReqAddr, act_size, block);

                        MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, frame, (byte)frame.Length);

                        // Progress is measured at the end of the data just sent.
                        pct = Percentage(fwufile, startReqAddr + act_size);
                        // The first block request switches to writing and always reports; after
                        // that a report is skipped when the rounded percentage has not changed.
                        if (progress != FwuUpdateProgressState.UPDATE_WRITING)
                        {
                            progress = FwuUpdateProgressState.UPDATE_WRITING;
                        }
                        else if (pct == prevpct)
                        {
                            break;
                        }
                        prevpct = pct;
                        FwuProgressCallback(progress, pct);

                        break;
                    }
                // The module asks for CRC32 values of consecutive chunks. Fields: device number at
                // 4, an echoed address at 6, the start address at 10 (0 means continue where the
                // walk stopped), a count at 14 and 16-bit chunk sizes from 15.
                case (short)FwuPrimitives.API_FWU_CRC32_IND:
                    {
                        UInt32 startCrcAddr;
                        byte count;
                        UInt16[] sizes;
                        ApiFwuCrc32Type[] crcs;

                        // CRC requests restart the timeout at 10 s.
                        SetTimeout(10000);
                        DeviceNr = BitConverter.ToUInt16(payload, 4);
                        startAddr = BitConverter.ToUInt32(payload, 6);
                        startCrcAddr = BitConverter.ToUInt32(payload, 10);
                        count = payload[14];
                        sizes = new UInt16[count];
                        // The loop below then reads each size from offset 15 + 2·i, so chunk sizes
                        // are 16-bit values.
                        Array.Copy(payload, 15, sizes, 0, count);
                        crcs = new ApiFwuCrc32Type[count];
                        for (i = 0; i < count; i++)
                        {
                            sizes[i] = BitConverter.ToUInt16(payload, 15 + i * 2);
                        }

                        if (startCrcAddr != 0)
                        {
                            crc_addr = startCrcAddr;
                        }
                        // addr walks forward through the chunks while crc_addr keeps the start
                        // address reported in the reply.
                        addr = crc_addr;

                        for (i = 0; i < count; i++)
                        {
                            req_size = sizes[i];
                            // Each chunk is checksummed with Crc32x seeded with UInt32.MaxValue
                            // over the act_size bytes found.
                            block = FWU_File_Operations.fwu_get_data(fwufile, addr, req_size, ref act_size);
                            if (act_size > 0)
                            {
                                crc = Util.Crc32x(block, UInt32.MaxValue, act_size);
                            }
                            else
                            {
                                // A gap after the first chunk ends this reply early. Example:
                                // count 3 with 256-byte chunks from 0x1000, and no data at 0x1200:
                                // two entries are sent, i is 2, and the next request continues
                                // from 0x1200.
                                if (i > 0)
                                {
                                    break;
                                }
                                crc = UInt32.MaxValue;
                                // A gap at the first chunk jumps to the next file block, whose
                                // address becomes the start of the reply.
                                addr = FWU_File_Operations.fwu_get_next_block(fwufile, addr);
                                if (addr > 0)
                                {
                                    crc_addr = addr;
                                    block = FWU_File_Operations.fwu_get_data(fwufile, crc_addr, req_size, ref act_size);
                                    crc = Util.Crc32x(block, UInt32.MaxValue, act_size);
                                }
                                else
                                {
                                    // No further block means the whole file has been walked, which
                                    // COMPLETE_IND later needs to see.
                                    crc_complete = 1;
                                }
                            }

                            if (crcs != null)
                            {
                                crcs[i].Size = act_size;
                                crcs[i].Crc = crc;
                                addr += act_size;
                            }
                        }

                        if (crcs != null)
                        {
                            // The entry count sent is i, which is count after a full loop or the
                            // index where a gap stopped it.
                            byte[] response = MinFrameBuilder.GetRtxFwuCrc32ResFrame(DeviceNr, startAddr, crc_addr, (byte)i, crcs);
                            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, response, (byte)response.Length);
                        }

                        // Saved so that a following request with start address 0 continues from
                        // here.
                        crc_addr = addr;
                        // An address of 0 means the walk has ended and no progress is reported.
                        if (addr == 0)
                        {
                            break;
                        }

                        // CRC requests before writing count as checking and those after writing as
                        // verifying; each phase reports its first request and then only changes of
                        // the percentage.
                        pct = Percentage(fwufile, addr);
                        if (progress == FwuUpdateProgressState.UPDATE_PENDING || progress == FwuUpdateProgressState.UPDATE_ERASING)
                        {
                            progress = FwuUpdateProgressState.UPDATE_CHECKING;
                        }
                        else if (progress == FwuUpdateProgressState.UPDATE_WRITING)
                        {
                            progress = FwuUpdateProgressState.UPDATE_VERIFYING;
                        }
                        else if (pct == prevpct)
                        {
                            break;
                        }

                        if (progress != FwuUpdateProgressState.UPDATE_CHECKING && progress != FwuUpdateProgressState.UPDATE_VERIFYING)
                        {
                            break;
                        }
                        prevpct = pct;
                        FwuProgressCallback(progress, pct);

                        break;
                    }
                case (short)FwuPrimitives.API_FWU_COMPLETE_IND:
                    {
                        // The update passed only when the checksum walk reached the end after the
                        // last erase; a session that the module ends before that has failed.
                        if (crc_complete != 0)
                        {
                            // result 0 means passed, 1 means failed; it only selects the argument
                            // passed to UpdateFinished below.
                            result = 0;
                            SetText?.Invoke("RTX firmware update finished!", System.Drawing.Color.Black);
                            timeoutTimer.Stop();
                        }
                        else
                        {
                            result = 1;
                        }
                        
                        fwuUpdateState = FwuUpdateState.FWU_UPDATE_STATE_END;
                        timeoutTimer.Stop();
                        if (result == 0)
                        {
                            UpdateFinished(true, false);
                        }
                        else
                        {
                            UpdateFinished(false, false);
                        }

                        break;
                    }
                case (short)FwuPrimitives.API_FWU_PROGRESS_IND:
                    {
                        // Progress message: the phase is at byte 6 and an address at byte 11; only
                        // the erasing phase is acted on.
                        byte mode = payload[6];
                        startTotalAddr = BitConverter.ToUInt32(payload, 11);
                        if (mode == (byte)ApiFwuProgressType.AFP_ERASING)     // Device is erasing
                        {
                            // Erasing means the device will be rewritten, so the checksum walk
                            // starts again from the first block and has to reach the end again.
                            crc_addr = 0;
                            crc_complete = 0;
                            progress = FwuUpdateProgressState.UPDATE_ERASING;
                            // The erase position is turned into a file percentage the same way as
                            // write and CRC positions.
                            pct = Percentage(fwufile, startTotalAddr);
                            FwuProgressCallback(FwuUpdateProgressState.UPDATE_ERASING, pct);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Checks the parsed file against the image info stored during probing and orders the two
        /// stamps. The file's image type selects the slot; a slot with device id 0 is skipped,
        /// which leaves the chip id and stamp at 0 for the final comparison. A slot mismatch in
        /// range or block bounds returns MATCH_INVALID, and a matching chip id returns NEWER, OLDER
        /// or EQUAL by comparing the file's stamp with the slot's.
        /// </summary>
        private FwuFileMatch FwuMatch(FWU_Device dev, FWU_File file)
        {
            UInt32 chipId = 0, timeStamp = 0;

            if (dev != null && file != null)
            {
                if (file.image_type == (byte)ImageType.IMAGE_MAIN)
                {
                    if (dev.device_id[0] == 0)
                    {
                        // Main not supported
                    }
                    else
                    {
                        UInt32 upperAddr;
                        // A main image must describe exactly the device's main range, start and
                        // size both equal.
                        if (dev.range_start[0] != file.low_start || dev.range_size[0] != file.low_size)
                        {
                            return FwuFileMatch.MATCH_INVALID;
                        }
                        // The lower end is the end of the main range, in slot 0. Every file block
                        // must lie at or above it and end at or before the aux
                        // start, or anywhere when there is no aux image.
                        UInt32 endLower = dev.range_start[0] + dev.range_size[0];
                        if (dev.device_id[1] != 0)
                        {
                            // Aux supported
                            upperAddr = dev.range_start[1];
                        }
                        else
                        {
                            // No AUX
                            upperAddr = UInt32.MaxValue;
                        }
                        // Example: main range 0x0 with size 0x10000 and aux starting at 0x80000: a
                        // block at 0x20000 of 0x1000 bytes passes, and a block at 0x7F800 of
                        // 0x1000 bytes ends at 0x80800, above the aux start, and is rejected.
                        for (int i = 0; i < file.block_count; i++)
                        {
                            if (file.data[i].address < endLower || file.data[i].address + file.data[i].size > upperAddr)
                            {
                                return FwuFileMatch.MATCH_INVALID;
                            }
                        }
                        chipId = dev.device_id[0];
                        timeStamp = dev.time_stamp[0];
                    }
                }

                if (file.image_type == (byte)ImageType.IMAGE_AUX)
                {
                    if (dev.device_id[1] == 0)
                    {
                        // Aux not supported
                    }
                    else
                    {
                        // An aux image must start at the device's aux start, and the device's aux
                        // range may not exceed the file's high size.
                        if (dev.range_start[1] != file.high_start || dev.range_size[1] > file.high_size)
                        {
                            return FwuFileMatch.MATCH_INVALID;
                        }
                        chipId = dev.device_id[1];
                        timeStamp = dev.time_stamp[1];
                    }
                }

                // The chip id taken from the slot must equal the file's device id before the
                // stamps are compared; otherwise the result is MATCH_INVALID.
                if (chipId == file.device_id)
                {
                    if (file.time_stamp > timeStamp)
                    {
                        return FwuFileMatch.MATCH_NEWER;
                    }
                    else if (file.time_stamp < timeStamp)
                    {
                        return FwuFileMatch.MATCH_OLDER;
                    }
                    else
                    {
                        return FwuFileMatch.MATCH_EQUAL;
                    }

                }
            }
            return FwuFileMatch.MATCH_INVALID;
        }

        /// <summary>
        /// Turns an address into the share of file bytes that lie below it, counting whole blocks
        /// below the address and the part of the block it falls in. The total size must be nonzero,
        /// since with no blocks or a null file the integer division throws DivideByZeroException.
        /// </summary>
        public static uint Percentage(FWU_File file, uint addr)
        {
            uint imageSize = 0;
            uint actYet = 0;
            if (file != null)
            {
                for (int i = 0; i < file.block_count; i++)
                {
                    uint startAddr = file.data[i].address;
                    uint size = file.data[i].size;
                    imageSize += size;
                    // Example: blocks at 0x1000 and 0x2000, 0x400 bytes each; address 0x2100
                    // counts all of the first block and 0x100 of the second, 1280 of 2048 bytes.
                    if (addr > startAddr)
                    {
                        if (addr > startAddr + size)
                        {
                            actYet += size;
                        }
                        else
                        {
                            actYet += addr - startAddr;
                        }
                    }
                }
            }
            // Working in half percent rounds halves up: 1280·200/2048 is 125, which is odd,
            // becomes 126 and gives 63 for 62.5%.
            int pct = (int)(actYet * 200 / imageSize);
            if ((pct & 1) == 1)
            {
                pct++;
            }
            return (uint)(pct >> 1);
        }

        /// <summary>
        /// Writes the phase and percentage to the console and status text, then maps the phase onto
        /// one overall bar: erasing covers 10 to 20, writing 20 to 75, verifying 80 to 95, and
        /// checking 10 to 90 only when the stamps matched. Example: writing at 50% gives 20 + 27.5,
        /// cast to 47.
        /// </summary>
        private void FwuProgressCallback(FwuUpdateProgressState state, uint pct)
        {
            string[] stateStr = { "Pending  ", "Checking ", "Erasing  ", "Writing  ", "Verifying" };
            // The comparison guards the array index against a state value beyond the five names.
            if ((int)state < stateStr.Count())
            {
                // The pending state has no percentage and pins the bar at 10.
                if (state == FwuUpdateProgressState.UPDATE_PENDING)
                {
                    Console.WriteLine("{0}", stateStr[(int)state]);
                    SetText?.Invoke(stateStr[(int)state] + " ...", System.Drawing.Color.Black);
                    ReportProgress?.Invoke(10, 2);
                    return;
                }
                else
                {
                    Console.WriteLine("{0} {1}", stateStr[(int)state], pct.ToString());
                    SetText?.Invoke(stateStr[(int)state] + " " + pct.ToString() + "%", System.Drawing.Color.Black);
                }

                // Checking progress moves the bar only when the file's stamp equals the device's;
                // otherwise only the text changes.
                if (match == FwuFileMatch.MATCH_EQUAL && state == FwuUpdateProgressState.UPDATE_CHECKING)
                {
                    ReportProgress?.Invoke((int)(pct * 0.8 + 10.0), 2);
                    return;
                }

                if (state == FwuUpdateProgressState.UPDATE_ERASING)
                {
                    ReportProgress?.Invoke((int)(pct * 0.1 + 10.0), 2);
                    return;
                }

                if (state == FwuUpdateProgressState.UPDATE_WRITING)
                {
                    ReportProgress?.Invoke((int)(pct * 0.55 + 20.0), 2);
                    return;
                }

                if (state == FwuUpdateProgressState.UPDATE_VERIFYING)
                {
                    ReportProgress?.Invoke((int)(pct * 0.15 + 80.0), 2);
                }
            }
        }

        /// <summary>
        /// Opens the session with a set-features request, whose confirmation continues in
        /// SendFwuPacketIndHandler; the instance must already be built so that its handler is
        /// registered.
        /// </summary>
        public void StartUpdate()
        {
            byte[] data = MinFrameBuilder.GetRtxFwuSetFeatureReqFrame(1);
            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, data, (byte)data.Length);

            SetText?.Invoke("RTX update started", System.Drawing.Color.Black);
            ReportProgress?.Invoke(10, 2);
            // The first reply gets 15 s instead of 10.
            timeoutTimer.Stop();
            timeoutTimer.Interval = 15000;
            timeoutTimer.Start();
        }


        // Restarts the timeout timer with the given interval. Once the update has finished the
        // timer stays stopped, whatever the module still sends.
        private void SetTimeout(double interval)
        {
            // Stop sets Enabled to false, so this check is what keeps the timer stopped after a
            // finish or a timeout.
            if (!timeoutTimer.Enabled)
            {
                return;
            }
            timeoutTimer.Stop();
            timeoutTimer.Interval = interval;
            timeoutTimer.Start();
        }

        // Resets the timeout timer interval. Called at any activity from the RTX module.
        private void ResetTimeout()
        {
            // Stopping and then starting restarts the full interval and keeps the current length,
            // but not once the update has finished.
            if (!timeoutTimer.Enabled)
            {
                return;
            }
            timeoutTimer.Stop();
            timeoutTimer.Start();
        }

        // This code is called when the timeout is elapsed. This fails the update since comminication
        // Does not happen with the device.
        private void OnTimeoutTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so UpdateFinished can
            // run on a different thread from the packet handler. Stopping first keeps the timer,
            // which repeats by default, from reporting the failure again.
            timeoutTimer.Stop();
            UpdateFinished(false, false);
        }

    }
}
