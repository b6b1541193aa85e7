/*
 * Drives a firmware update of an attached module over a MIN link as a chain of request and reply
 * handlers. StartUpdate sends a device-info request. Its indication checks the model against the
 * file header's channel count and then, by header protocol 2 or 3, asks for the full-image or
 * config-image version. A version that differs from the file's starts an upgrade, and each packet
 * indication after that sends the next chunk until the device reports completed or failed. One
 * timer is restarted by every handler and ends the run as failed if replies stop.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;

namespace DalmeTo
{
    class DanteFwUpdater
    {
        public delegate void ProgressCallback(int progress, int color);
        /// <summary>
        /// Static, so constructing another updater replaces this callback for every instance; the
        /// same holds for SetText and UpdateFinished.
        /// </summary>
        public static ProgressCallback ReportProgress;

        public delegate void SetTextCallback(String text, Color color);
        public static SetTextCallback SetText;

        public delegate void UpdateFinishedCallback(bool passed, bool reconnectionRequired);
        /// <summary>
        /// Called once to end a run; the reconnection flag is false on every path in this class.
        /// </summary>
        public static UpdateFinishedCallback UpdateFinished;

        CalberenDevice calberenDevice;
        /// <summary>
        /// Single watchdog for the whole run. System.Timers raises Elapsed on a thread-pool thread,
        /// so a timeout outcome can arrive on a different thread from the one delivering frames.
        /// </summary>
        private System.Timers.Timer timeoutTimer = new System.Timers.Timer();

        MIN min;

        int updateProgress;
        /// <summary>
        /// Each of the three query steps allows three re-sends after its first request before it
        /// gives up.
        /// </summary>
        int get_dante_info_retry_count;
        int get_audinate_fw_version_retry_count;
        int get_dante_config_fw_version_retry_count;

        Version audinate_module_fw_version;
        Version dante_config_fw_version;

        DanteFirmwareUpdateHelper DU;
        Firmware_File File;

        /// <summary>
        /// Only sets up state and installs handlers on the MIN object; nothing is sent until
        /// StartUpdate is called.
        /// </summary>
        public DanteFwUpdater(CalberenDevice device, MIN Min, Firmware_File file, SetTextCallback setTextCallback, ProgressCallback progressCallback, UpdateFinishedCallback updateFinished)
        {
            updateProgress = 0;
            calberenDevice = device;
            
            SetText = setTextCallback;
            ReportProgress = progressCallback;
            UpdateFinished = updateFinished;

            timeoutTimer.Elapsed += OnTimeoutTimerElapsed;
            // Enabling the timer here starts it before StartUpdate runs, and it keeps the default
            // interval until the next line sets it. StartUpdate then restarts it with SetTimeout.
            timeoutTimer.Enabled = true;
            timeoutTimer.Interval = 10000.0;

            get_dante_info_retry_count = 0;
            get_audinate_fw_version_retry_count = 0;
            get_dante_config_fw_version_retry_count = 0;

            audinate_module_fw_version = new Version();
            dante_config_fw_version = new Version();

            File = file;
            DU = new DanteFirmwareUpdateHelper(File);
            min = Min;

            min.ClearAllHandlers();

            // Packet indications are routed to the packet indication handler, which reuses the
            // upgrade-indication logic.
            min.TaskMiscGetDanteInfoCfmHandler = new MIN.MinResponseHandler(GetDanteInfoCfmHandler);
            min.TaskMiscGetDanteInfoIndHandler = new MIN.MinResponseHandler(GetDanteInfoIndHandler);
            min.TaskMiscGetAudinateFwVersionCfmHandler = new MIN.MinResponseHandler(GetAudinateFwVersionCfmHandler);
            min.TaskMiscGetAudinateFwVersionIndHandler = new MIN.MinResponseHandler(GetAudinateFwVersionIndHandler);
            min.TaskMiscGetDanteFwVersionCfmHandler = new MIN.MinResponseHandler(GetDanteFwVersionCfmHandler);
            min.TaskMiscGetDanteFwVersionIndHandler = new MIN.MinResponseHandler(GetDanteFwVersionIndHandler);
            min.TaskMiscStartDanteFwUpgradeCfmHandler = new MIN.MinResponseHandler(StartDanteFwUpgradeCfmHandler);
            min.TaskMiscStartDanteFwUpgradeIndHandler = new MIN.MinResponseHandler(StartDanteFwUpgradeIndHandler);
            min.TaskMiscSendDanteFwPacketIndHandler = new MIN.MinResponseHandler(SendDanteFwPacketIndHandler);
        }

        /// <summary>
        /// Handles the status reply to the full-image version query. Not present ends the run as
        /// passed without flashing. Not ready re-sends the query after a 3 s pause up to three
        /// times, showing counts 0, 1 and 2. On the fourth not-ready reply it stops asking and
        /// sends the full-image start request anyway. Other statuses only restart the timer and
        /// wait for the indication.
        /// </summary>
        public void GetAudinateFwVersionCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();

            // Byte 2 is the result code. Code 5 means the module is absent and code 4 (not ready)
            // means the request failed. No other code does anything here.
            byte result = payload[2];

            if (result == (byte)MinFrameBuilder.MISCCfm_Status.TASK_MISC_NOT_PRESENT)
            {
                /* NACK */
                SetText?.Invoke("DANTE module not present", Color.Black);
                
                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }

            if (result == (byte)MinFrameBuilder.MISCCfm_Status.TASK_MISC_NOT_READY)
            {
                byte[] frame;

                /* Failure */
                if (get_audinate_fw_version_retry_count < 3)
                {
                    SetText?.Invoke("Getting Audinate firmware version " + get_audinate_fw_version_retry_count, Color.Black);
                    
                    // Blocks the thread that delivered this reply for 3 s; the timer was just
                    // restarted at the 10 s interval set by StartUpdate, so the pause does not
                    // trip it.
                    System.Threading.Thread.Sleep(3000);
                    
                    frame = MinFrameBuilder.GetAudinateFwVersionFrame();
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);
                    
                    get_audinate_fw_version_retry_count++;
                    
                    return;
                }
                else
                {
                    // No text or progress is reported on this path, unlike the version-mismatch
                    // path in the indication handler.
                    frame = MinFrameBuilder.GetStartDanteFwUpgradeFrame(DU.FwSizeInBytes, DanteFirmwareUpdateHelper.DanteFwFileType.DANTE_FW_FULL);
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);
                }
            }
        }

        public void GetAudinateFwVersionIndHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();

            // Bytes 2 and 3 are single-byte fields, while bytes 4-5 and 6-9 arrive most
            // significant byte first and are reversed so BitConverter reads them correctly on a
            // little-endian host. For example, 0x01 0x02 gives 258. The payload must hold at least
            // 10 bytes.
            audinate_module_fw_version = new Version(payload[2], payload[3], BitConverter.ToUInt16(payload.Skip(4).Take(2).Reverse().ToArray(), 0),
                                                                              BitConverter.ToUInt32(payload.Skip(6).Take(4).Reverse().ToArray(), 0), true);

            // Any device version for which IsEqualTo is false leads to flashing, whether it is
            // older or newer.
            if(DU.FileFwVersion.IsEqualTo(audinate_module_fw_version))
            {
                /* File version is same as device, no need to flash */
                SetText?.Invoke("Audinate firmware is up to date", Color.Black);

                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }
            else
            {
                byte[] frame;

                frame = MinFrameBuilder.GetStartDanteFwUpgradeFrame(DU.FwSizeInBytes, DanteFirmwareUpdateHelper.DanteFwFileType.DANTE_FW_FULL);
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);

                SetText?.Invoke("Audinate firmware update started", Color.Black);

                // The transfer start later raises this to 15, and packet progress is scaled above
                // that.
                ReportProgress?.Invoke(10, 2);
            }
        }

        /// <summary>
        /// Same status handling as the full-image query, but for the config image. Not present ends
        /// the run as passed with no message. After three not-ready retries it sends the
        /// config-image start request and reports progress 10.
        /// </summary>
        public void GetDanteFwVersionCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();

            byte result = payload[2];

            if (result == (byte)MinFrameBuilder.MISCCfm_Status.TASK_MISC_NOT_PRESENT)
            {
                /* NACK */
                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }

            if (result == (byte)MinFrameBuilder.MISCCfm_Status.TASK_MISC_NOT_READY)
            {
                byte[] frame;

                /* Failure */
                if (get_dante_config_fw_version_retry_count < 3)
                {
                    SetText?.Invoke("Getting DANTE config firmware version " + get_dante_config_fw_version_retry_count, Color.Black);

                    System.Threading.Thread.Sleep(3000);

                    frame = MinFrameBuilder.GetDanteFwVersionFrame();
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);

                    get_dante_config_fw_version_retry_count++;

                    return;
                }
                else
                {
                    frame = MinFrameBuilder.GetStartDanteFwUpgradeFrame(DU.FwSizeInBytes, DanteFirmwareUpdateHelper.DanteFwFileType.DANTE_FW_CONFIG);
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);

                    SetText?.Invoke("DANTE config firmware update started", Color.Black);

                    ReportProgress?.Invoke(10, 2);
                }
            }
        }

        /// <summary>
        /// Parses the config version with the same byte layout as the full-image version and
        /// compares it with the same file version. A mismatch sends the config-image start request
        /// without a text or progress update.
        /// </summary>
        public void GetDanteFwVersionIndHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();

            dante_config_fw_version = new Version(payload[2], payload[3], BitConverter.ToUInt16(payload.Skip(4).Take(2).Reverse().ToArray(), 0),
                                                                          BitConverter.ToUInt32(payload.Skip(6).Take(4).Reverse().ToArray(), 0), true);

            if (DU.FileFwVersion.IsEqualTo(dante_config_fw_version))
            {
                /* File version is same as device, no need to flash */
                SetText?.Invoke("DANTE config firmware is up to date", Color.Black);

                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }
            else
            {
                byte[] frame;

                frame = MinFrameBuilder.GetStartDanteFwUpgradeFrame(DU.FwSizeInBytes, DanteFirmwareUpdateHelper.DanteFwFileType.DANTE_FW_CONFIG);
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);
            }
        }

        /// <summary>
        /// From here on, each ResetTimeout reuses this 5 s interval, so a gap longer than 5 s
        /// between packet replies ends the run as failed.
        /// </summary>
        public void StartDanteFwUpgradeCfmHandler(byte[] payload, int len_payload)
        {
            SetTimeout(5000.0);
        }

        /// <summary>
        /// Byte 2 selects the image type used in messages and byte 3 the event. Started and
        /// in-progress events each send exactly one packet, so the device paces the transfer by
        /// replying once per packet. Completed and failed both stop the timer, send a reset frame
        /// and wait 1 s before reporting. Any other event value only restarts the timer.
        /// </summary>
        public void StartDanteFwUpgradeIndHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();

            var fw_type = (DanteFirmwareUpdateHelper.DanteFwFileType)payload[2];         // SYS_DANTE_FW_UPGRADE_FW_TYPE_T
            var event_type = (DanteFirmwareUpdateHelper.DanteFwUpdateStatus)payload[3];  // SYS_DANTE_FW_UPGRADE_EVENT_TYPE_T

            if ((event_type == DanteFirmwareUpdateHelper.DanteFwUpdateStatus.XMODEM_FW_UPDATE_STARTED) || (event_type == DanteFirmwareUpdateHelper.DanteFwUpdateStatus.XMODEM_FW_UPDATE_IN_PROGRESS))
            {
                // The two branches differ only in the flag passed to the frame builder: 0 when
                // data is returned and 1 when GetNext returns null.
                byte[] data = DU.GetNext();

                if (data != null)
                {
                    byte[] frame;

                    frame = MinFrameBuilder.GetSendDanteFwPacketFrame(data, 0);
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);
                }
                else
                {
                    byte[] frame;

                    frame = MinFrameBuilder.GetSendDanteFwPacketFrame(data, 1);
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);
                }

                if (event_type == DanteFirmwareUpdateHelper.DanteFwUpdateStatus.XMODEM_FW_UPDATE_STARTED)
                {
                    if (fw_type == DanteFirmwareUpdateHelper.DanteFwFileType.DANTE_FW_FULL)
                    {
                        SetText?.Invoke("Audinate firmware update in progress...", Color.Black);
                    }
                    else
                    {
                        SetText?.Invoke("Dante config firmware update in progress...", Color.Black);
                    }

                    ReportProgress?.Invoke(15, 2);
                }
                else if (event_type == DanteFirmwareUpdateHelper.DanteFwUpdateStatus.XMODEM_FW_UPDATE_IN_PROGRESS)
                {
                    if (fw_type == DanteFirmwareUpdateHelper.DanteFwFileType.DANTE_FW_FULL)
                    {
                        updateProgress = DU.GetProgress();
                    }
                    else
                    { 
                        updateProgress = DU.GetProgress();
                    }

                    // Scales packet progress into the band above the 15 set at transfer start. A
                    // value of 50 reports 55 and 100 reports 95, with the fraction dropped by the
                    // int cast.
                    ReportProgress?.Invoke((int)(updateProgress * 0.8 + 15.0), 2);
                }
            }
            else if (event_type == DanteFirmwareUpdateHelper.DanteFwUpdateStatus.XMODEM_FW_UPDATE_COMPLETED)
            {
                /* Updated successfully */
                if (fw_type == DanteFirmwareUpdateHelper.DanteFwFileType.DANTE_FW_CONFIG)
                {
                    SetText?.Invoke("DANTE config firmware update finished!", Color.Black);
                }
                else
                { 
                    SetText?.Invoke("Audinate firmware update finished!", Color.Black);
                }

                // Stopped before the 1 s sleep so the watchdog cannot report a second, failed
                // outcome while this thread waits.
                timeoutTimer.Stop();

                byte[] frame = MinFrameBuilder.GetResetDanteFrame();
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);

                System.Threading.Thread.Sleep(1000);

                UpdateFinished(true, false);
            }
            else if (event_type == DanteFirmwareUpdateHelper.DanteFwUpdateStatus.XMODEM_FW_UPDATE_FAILED)
            {
                /* Update failed */
                if (fw_type == DanteFirmwareUpdateHelper.DanteFwFileType.DANTE_FW_CONFIG)
                {
                    SetText?.Invoke("Dante config firmware update failed!", Color.Red);
                }
                else
                { 
                    SetText?.Invoke("Audinate firmware update failed!", Color.Red);
                }

                timeoutTimer.Stop();

                byte[] frame = MinFrameBuilder.GetResetDanteFrame();
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);

                System.Threading.Thread.Sleep(1000);

                UpdateFinished(false, false);
            }
        }

        /// <summary>
        /// Packet indications are parsed with the same byte layout as upgrade indications, so each
        /// one sends the next packet or finishes the run.
        /// </summary>
        public void SendDanteFwPacketIndHandler(byte[] payload, int len_payload)
        {
            StartDanteFwUpgradeIndHandler(payload, len_payload);
        }

        /// <summary>
        /// Parses the device-info indication into calberenDevice and picks the next step. The
        /// general block holds an 8-byte model ID at offset 2, nine big-endian 32-bit fields from
        /// 10 to 45 and an acquired flag at 46. The manufacturer block holds IDs at 47 and 55, six
        /// 32-bit fields from 63 to 86 and a flag at 87, so at least 88 bytes are read.
        /// </summary>
        public void GetDanteInfoIndHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();

            Array.Copy(payload, 2, calberenDevice.danteDeviceInfo.generalInfo.modelId, 0, 8);
            calberenDevice.danteDeviceInfo.generalInfo.softwareVersion      = BitConverter.ToUInt32(payload.Skip(10).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.softwareBuild        = BitConverter.ToUInt32(payload.Skip(14).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.firmwareVersion      = BitConverter.ToUInt32(payload.Skip(18).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.firmwareBuild        = BitConverter.ToUInt32(payload.Skip(22).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.bootloaderVersion    = BitConverter.ToUInt32(payload.Skip(26).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.bootloaderBuild      = BitConverter.ToUInt32(payload.Skip(30).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.apiVersion           = BitConverter.ToUInt32(payload.Skip(34).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.capabilityFlags      = BitConverter.ToUInt32(payload.Skip(38).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.statusFlags          = BitConverter.ToUInt32(payload.Skip(42).Take(4).Reverse().ToArray(), 0);
            // Only the value 1 counts as acquired; any other byte gives false.
            calberenDevice.danteDeviceInfo.generalInfo.acquired             = (payload[46] == 1) ? true : false;

            Array.Copy(payload, 47, calberenDevice.danteDeviceInfo.manufacturerInfo.modelId, 0, 8);
            Array.Copy(payload, 55, calberenDevice.danteDeviceInfo.manufacturerInfo.manufacturerId, 0, 8);
            calberenDevice.danteDeviceInfo.manufacturerInfo.softwareVersion = BitConverter.ToUInt32(payload.Skip(63).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.softwareBuild = BitConverter.ToUInt32(payload.Skip(67).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.firmwareVersion = BitConverter.ToUInt32(payload.Skip(71).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.firmwareBuild = BitConverter.ToUInt32(payload.Skip(75).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.capabilityFlags = BitConverter.ToUInt32(payload.Skip(79).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.modelVersion = BitConverter.ToUInt32(payload.Skip(83).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.acquired = (payload[87] == 1) ? true : false;

            /* Keep track */
            calberenDevice.danteDeviceInfo.present = true;

            if(calberenDevice.danteDeviceInfo.manufacturerInfo.acquired && calberenDevice.danteDeviceInfo.generalInfo.acquired)
            {
                // Trim strips NUL padding from the fixed 8-byte field, so a shorter model name
                // still matches the exact strings below.
                String model_id = Encoding.UTF8.GetString(calberenDevice.danteDeviceInfo.generalInfo.modelId, 0, 8).Trim('\0');

                // A model matching none of these strings leaves channelCount unchanged, and the
                // check below then uses that earlier value.
                if (model_id.Equals("Ultimo2X") || model_id.Equals("UltimoX"))
                    calberenDevice.danteDeviceInfo.channelCount = DanteDeviceInfo.DANTE_CHANNEL_COUNT.TWO_CHANNEL;
                else if (model_id.Equals("Ultimo4X"))
                    calberenDevice.danteDeviceInfo.channelCount = DanteDeviceInfo.DANTE_CHANNEL_COUNT.FOUR_CHANNEL;

                /* Make sure DANTE device is correct */
                if ((calberenDevice.danteDeviceInfo.channelCount == DanteDeviceInfo.DANTE_CHANNEL_COUNT.TWO_CHANNEL && File.Header.Channel_Count != 1) ||
                (calberenDevice.danteDeviceInfo.channelCount == DanteDeviceInfo.DANTE_CHANNEL_COUNT.FOUR_CHANNEL && File.Header.Channel_Count != 2))
                {
                    // Two-channel devices need header value 1 and four-channel devices need 2. A
                    // mismatch ends the run with passed set to true, and with no flashing and no
                    // message.
                    timeoutTimer.Stop();
                    UpdateFinished(true, false);
                    return;
                }

                byte[] frame;

                // A header protocol of 2 queries the full-image version and 3 queries the config
                // version. Any other value sends nothing, so the run ends as failed through the
                // timeout.
                if (File.Header.Protocol == 2)
                {
                    SetText?.Invoke("Getting Audinate firmware version", Color.Black);

                    frame = MinFrameBuilder.GetAudinateFwVersionFrame();
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);
                }
                else if (File.Header.Protocol == 3)
                {
                    SetText?.Invoke("Getting DANTE config firmware version ", Color.Black);

                    frame = MinFrameBuilder.GetDanteFwVersionFrame();
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);
                }
            }
            else
            {
                // The counter rises before the 3 s pause. Three re-sends follow the first request,
                // and the fourth not-acquired reply ends the run as failed.
                if (get_dante_info_retry_count < 3)
                {
                    get_dante_info_retry_count++;

                    System.Threading.Thread.Sleep(3000);

                    byte[] frame = MinFrameBuilder.GetDanteInfoFrame();
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);

                    return;
                }
                else
                {
                    timeoutTimer.Stop();
                    UpdateFinished(false, false);
                }
            }
        }

        /// <summary>
        /// Acts only on the not-present status, which marks the device absent and ends the run as
        /// passed. Other statuses restart the timer and leave the next step to the indication.
        /// </summary>
        public void GetDanteInfoCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();

            byte result = payload[2];

            if (result == (byte)MinFrameBuilder.MISCCfm_Status.TASK_MISC_NOT_PRESENT)
            {
                calberenDevice.danteDeviceInfo.present = false;

                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }
        }

        /// <summary>
        /// Must be called after construction. It restarts the watchdog at 10 s, and every reply
        /// keeps that interval until the upgrade acknowledgement lowers it.
        /// </summary>
        public void StartUpdate()
        {
            SetText?.Invoke("Getting DANTE device info " , Color.Black);

            byte[] frame = MinFrameBuilder.GetDanteInfoFrame();
            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, frame, (byte)frame.Length);

            SetTimeout(10000.0);
        }

        private void SetTimeout(double interval)
        {
            timeoutTimer.Stop();
            timeoutTimer.Interval = interval;
            timeoutTimer.Start();
        }

        /// <summary>
        /// Restarts the countdown from zero with the current interval, which is 10 s or, after the
        /// start acknowledgement, 5 s.
        /// </summary>
        private void ResetTimeout()
        {
            timeoutTimer.Stop();
            timeoutTimer.Start();
        }

        /// <summary>
        /// Fires only if no handler restarted the timer within the interval. It stops the timer
        /// first because the timer is not set to run once and would otherwise fire again at each
        /// interval.
        /// </summary>
        private void OnTimeoutTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timeoutTimer.Stop();
            UpdateFinished(false, false);
        }
    }
}
