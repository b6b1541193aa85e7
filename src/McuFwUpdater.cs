/*
 * Runs an MCU firmware update over a MIN link as a chain of request and reply steps: a version
 * query, an erase of the inactive flash bank, chunked writes, a CRC check of that bank and a bank
 * flip. StartUpdate sends the first request. Each registered MIN handler then answers a device
 * reply by sending the next frame, so control moves from handler to handler rather than through a
 * loop. One timeout timer is re-armed at each step and fails the update when a reply is late. A
 * second, one-shot timer starts the erase if no version reply arrives, and status, progress and
 * the outcome go out through three static callbacks.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using TASK_IDS = DalmeTo.MinFrameBuilder.taskIDs;

namespace DalmeTo
{
    class McuFwUpdater
    {
        /// <summary>
        /// Static, so each new instance's constructor replaces these callbacks for every instance.
        /// </summary>
        public static SetTextCallback SetText;
        public static ProgressCallback ReportProgress;
        public static UpdateFinishedCallback UpdateFinished;

        CalberenDevice calberenDevice;
        MIN min;

        private Timer timeoutTimer = new Timer();
        private Timer getMcuVersionTimeoutTimer = new Timer();

        public Version mcuVersion = new Version();
        /// <summary>
        /// Set when the version reply arrives, so the version fallback timer does not send a second
        /// erase.
        /// </summary>
        bool mcuFwVersionReceived = false;
        public Version fileVersion = new Version();
        public PRODUCT_TYPE fileProductType;

        /// <summary>
        /// Moves from IDLE to UPDATING in StartUpdate, then to a final success or failure state.
        /// </summary>
        public UPDATE_STATE updateState = UPDATE_STATE.IDLE;

        /// <summary>
        /// Last whole percentage read from firmwareUpdater; it is used only to skip repeated
        /// progress reports.
        /// </summary>
        public int updateProgress = 0;
        FirmwareUpdater firmwareUpdater;

        public McuFwUpdater(CalberenDevice device, MIN Min, Firmware_File file, SetTextCallback setTextCallback, ProgressCallback progressCallback, UpdateFinishedCallback updateFinished)
        {
            calberenDevice = device;
            SetText = setTextCallback;
            ReportProgress = progressCallback;
            UpdateFinished = updateFinished;

            firmwareUpdater = new FirmwareUpdater(file.Data.ToArray());

            // Timer for device response timeout
            timeoutTimer.Elapsed += OnTimeoutTimerElapsed;
            // Enabled is set before Interval, so this timer already counts a 10 s window from
            // construction; StartUpdate re-arms it through SetTimeout.
            timeoutTimer.Enabled = true;
            timeoutTimer.Interval = 10000;

            // Timer for timeout while waiting MCU SW version response
            getMcuVersionTimeoutTimer.Elapsed += OnGetMcuVersionTimeoutTimerElapsed;
            getMcuVersionTimeoutTimer.Enabled = false;
            getMcuVersionTimeoutTimer.Interval = 3000;

            fileVersion.Major = file.Header.Major_Version;
            fileVersion.Minor = file.Header.Minor_Version;
            fileProductType = (PRODUCT_TYPE)file.Header.Product_Type;

            min = Min;
            // Clears handlers left on the shared MIN instance so that only this updater's five
            // handlers receive flash and version replies.
            min.ClearAllHandlers();
            min.TaskMiscGetMcuFwVersionIndHandler = GetMcuSwVersionIndHandler; 
            min.TaskFlashEraseInactiveBankCfmHandler = EraseInactiveBankCfmHandler;
            min.TaskFlashWriteInactiveBankCfmHandler = WriteInactiveBankCfmHandler;
            min.TaskFlashGetInactiveBankCrcIndHandler = GetInactiveBankCrcIndHandler;
            min.TaskFlashFlipFlashBanksCfmHandler = FlipFlashBanksCfmHandler;
        }

        public void GetMcuSwVersionIndHandler(byte[] payload, int len_payload)
        {
            // The version's major and minor bytes sit at payload offsets 2 and 3; they are stored
            // but not compared, and the erase follows either way.
            mcuVersion.Major = payload[2];
            mcuVersion.Minor = payload[3];
            mcuFwVersionReceived = true;

            byte[] Frame = MinFrameBuilder.GetEraseInactiveBankFrame();
            MIN.min_send_frame(ref min.Ctx, (byte)TASK_IDS.TASK_FLASH, Frame, (byte)Frame.Length);
            SetText?.Invoke("Erasing MCU flash memory", Color.Black);
            // Erasing a bank gets the long 10 s window; the write and flip steps get 3 s.
            SetTimeout(10000);
        }

        public void EraseInactiveBankCfmHandler(byte[] payload, int len_payload)
        {
            if (payload[2] == (byte)MinFrameBuilder.FlashCfm_Status.TASK_FLASH_FLASHIF_OK)
            {
                FirmwareUpdater.ProgramDataStruct programData = new FirmwareUpdater.ProgramDataStruct();
                SetText?.Invoke("Programming MCU flash", Color.Black);

                // Chunk size depends on the link: 192 bytes per write frame over COM, 32 over HID.
                if (calberenDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
                {
                    programData = firmwareUpdater.GetNext(192, false);
                }
                else if(calberenDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
                {
                    programData = firmwareUpdater.GetNext(32, false);
                }

                byte[] Frame = MinFrameBuilder.GetWriteInactiveBankFrame(programData.FlashAddrToProgram, programData.DataToProgram);
                MIN.min_send_frame(ref min.Ctx, (byte)TASK_IDS.TASK_FLASH, Frame, (byte)Frame.Length);

                // Progress is fixed at 15 once the first write is sent; the write stage then fills
                // 15 to 95.
                ReportProgress?.Invoke(15, 2);
                SetTimeout(3000);
            }
        }

        /// <summary>
        /// Each write confirmation either sends the next chunk or, once the image is exhausted,
        /// requests the bank CRC. A bad status ends the update at once.
        /// </summary>
        public void WriteInactiveBankCfmHandler(byte[] payload, int len_payload)
        {
            if (payload[2] == (byte)MinFrameBuilder.FlashCfm_Status.TASK_FLASH_FLASHIF_OK)
            {
                // Re-armed before the next frame is sent, so each chunk, and the final CRC
                // request, gets its own 3 s reply window.
                SetTimeout(3000);

                FirmwareUpdater.ProgramDataStruct programData = new FirmwareUpdater.ProgramDataStruct();
                if (calberenDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.COM)
                {
                    programData = firmwareUpdater.GetNext(192, false);
                }
                else if (calberenDevice.InterfaceType == CalberenDevice.COMM_IF_TYPE.HID)
                {
                    programData = firmwareUpdater.GetNext(32, false);
                }

                // A null DataToProgram means GetNext has no data left, which moves the update to
                // the CRC check.
                if (programData.DataToProgram != null)
                {
                    if (updateProgress != firmwareUpdater.GetProgress())
                    {
                        updateProgress = (int)firmwareUpdater.GetProgress();
                        // Maps write progress 0–100 onto 15–95, e.g. 50 % gives (int)(50 * 0.8 +
                        // 15) = 55.
                        ReportProgress?.Invoke((int)((updateProgress* 0.8) + 15), 2);
                    }

                    byte[] Frame = MinFrameBuilder.GetWriteInactiveBankFrame(programData.FlashAddrToProgram, programData.DataToProgram);
                    MIN.min_send_frame(ref min.Ctx, (byte)TASK_IDS.TASK_FLASH, Frame, (byte)Frame.Length);
                }
                else
                {
                    SetText?.Invoke("Checking CRC", Color.Black);
                    byte[] Frame = MinFrameBuilder.GetInactiveBankCrcFrame();
                    MIN.min_send_frame(ref min.Ctx, (byte)TASK_IDS.TASK_FLASH, Frame, (byte)Frame.Length);
                }
            }
            else
            {
                updateState = UPDATE_STATE.UPDATE_FAILED;
                timeoutTimer.Stop();
                UpdateFinished.Invoke(false, false);
            }
        }

        public void GetInactiveBankCrcIndHandler(byte[] payload, int len_payload)
        {
            // The bank's CRC starts at payload offset 3, big-endian, as in the external flash CRC
            // indication, and is compared with the same CRC of the image written. The banks are
            // only flipped when the two match.
            byte[] crcInBytes = new byte[4];
            // Array.Reverse turns the big-endian bytes into the order BitConverter expects on a
            // little-endian host.
            Array.Copy(payload, 3, crcInBytes, 0, crcInBytes.Length);
            Array.Reverse(crcInBytes, 0, crcInBytes.Length);
            // The expected CRC covers the data of all binary sections joined in list order, with
            // no gaps between them.
            byte[] image = firmwareUpdater.BinarySectionList.SelectMany(section => section.data).ToArray();
            // The local CRC starts from 0xFFFFFFFF and is XORed with 0xFFFFFFFF at the end before
            // it is compared.
            if (BitConverter.ToUInt32(crcInBytes, 0) != (Util.Crc32x(image, 0xFFFFFFFF, (uint)image.Length) ^ 0xFFFFFFFF))
            {
                SetText?.Invoke("MCU flash CRC check failed", Color.Red);
                updateState = UPDATE_STATE.UPDATE_FAILED;
                timeoutTimer.Stop();
                UpdateFinished.Invoke(false, false);
                return;
            }
            ReportProgress?.Invoke(95, 2);
            SetText?.Invoke("Flipping flash banks", Color.Black);
            byte[] Frame = MinFrameBuilder.GetFlipBankFrame();
            MIN.min_send_frame(ref min.Ctx, (byte)TASK_IDS.TASK_FLASH, Frame, (byte)Frame.Length);
            // The flip confirmation must arrive within 3 s, or the timeout handler fails the
            // update.
            SetTimeout(3000);
        }

        /// <summary>
        /// On success the update finishes with reconnection required. On a bad status only the
        /// state changes, and the still-running timeout timer reports the failure about 3 s later.
        /// </summary>
        public void FlipFlashBanksCfmHandler(byte[] payload, int len_payload)
        {
            if (payload[2] == (byte)MinFrameBuilder.FlashCfm_Status.TASK_FLASH_FLASHIF_OK)
            {
                ReportProgress?.Invoke(100, 2);
                SetText?.Invoke("Resetting device", Color.Black);
                updateState = UPDATE_STATE.UPDATE_SUCCESSFULL;
                timeoutTimer.Stop();
                UpdateFinished.Invoke(true, true);
            }
            else
            {
                updateState = UPDATE_STATE.UPDATE_FAILED;
            }
        }


        /// <summary>
        /// Starts the update only when the connected device's product name is one of the two names
        /// accepted for the file's product type. A mismatch sends nothing and leaves the state
        /// IDLE.
        /// </summary>
        public void StartUpdate()
        {
            if ((((calberenDevice.ProductName == "Calberen Clip" || calberenDevice.ProductName == "Calberen Clip CBPLCL002")) && fileProductType == PRODUCT_TYPE.CLIP) ||
                (((calberenDevice.ProductName == "Calberen Cube" || calberenDevice.ProductName == "Calberen Cube CBPLTX003")) && fileProductType == PRODUCT_TYPE.CUBE) ||
                (((calberenDevice.ProductName == "Calberen Hub" || calberenDevice.ProductName == "Calberen Hub DSP")) && fileProductType == PRODUCT_TYPE.HUB))
            {
                byte[] Frame = MinFrameBuilder.GetMcuFwVersionFrame();
                MIN.min_send_frame(ref min.Ctx, (byte)TASK_IDS.TASK_MISC, Frame, (byte)Frame.Length);
                SetText?.Invoke("Getting MCU firmware version", Color.Black);
                ReportProgress?.Invoke(10, 2);
                // If the version reply is missing after 3 s, OnGetMcuVersionTimeoutTimerElapsed
                // starts the erase anyway.
                getMcuVersionTimeoutTimer.Start();
                SetTimeout(10000);
                updateState = UPDATE_STATE.UPDATING;
            }
            else
            {
                SetText?.Invoke("MCU firmware file does not match the selected device", Color.Red);
                updateState = UPDATE_STATE.IDLE;
            }
        }

        /// <summary>
        /// Stopping before setting Interval and starting again makes the new window count from now.
        /// </summary>
        private void SetTimeout(double interval)
        {
            timeoutTimer.Stop();
            timeoutTimer.Interval = interval;
            timeoutTimer.Start();
        }

        /// <summary>
        /// Restarts the current window without changing its length.
        /// </summary>
        private void ResetTimeout()
        {
            timeoutTimer.Stop();
            timeoutTimer.Start();
        }

        private void OnGetMcuVersionTimeoutTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // Disabled on its first tick, so this check runs once per start even though the timer
            // would otherwise repeat.
            getMcuVersionTimeoutTimer.Enabled = false;
            if (!mcuFwVersionReceived)
            {
                byte[] Frame = MinFrameBuilder.GetEraseInactiveBankFrame();
                MIN.min_send_frame(ref min.Ctx, (byte)TASK_IDS.TASK_FLASH, Frame, (byte)Frame.Length);
                SetText?.Invoke("Erasing MCU flash memory", Color.Black);
                SetTimeout(10000);
            }
        }

        /// <summary>
        /// Any step that misses its reply window ends the update as failed without reconnection.
        /// </summary>
        private void OnTimeoutTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            updateState = UPDATE_STATE.UPDATE_FAILED;
            timeoutTimer.Stop();
            UpdateFinished.Invoke(false, false);
        }

        public delegate void SetTextCallback(string text, System.Drawing.Color color);
        /// <summary>
        /// The second argument is passed as 2 by every call in this class.
        /// </summary>
        public delegate void ProgressCallback(int progress, int color);
        /// <summary>
        /// The second flag is true only after a successful bank flip, when the device resets.
        /// </summary>
        public delegate void UpdateFinishedCallback(bool passed, bool reconnectionRequired);
        public enum UPDATE_STATE
        {
            IDLE,
            UPDATING,
            UPDATE_SUCCESSFULL,
            UPDATE_FAILED
        }
    }
}
