/*
 * Queries a device for its firmware versions, and on hubs its Dante module details, as a chain of
 * request and reply steps over a MIN link. CollectInfo sends the MCU version request, and each
 * reply handler stores its fields on the shared CalberenDevice and sends the next request. The
 * last step reports through UpdateFinished. One timer guards the whole chain: it is armed for 5000
 * ms at the start, restarted by every reply, and reports failure if it runs out first. The
 * constructor must install the handlers before CollectInfo is called.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using static DalmeTo.CalberenDevice;
namespace DalmeTo
{
    internal class CalberenDeviceInfoCollector
    {
        /// <summary>
        /// These callbacks are static, so constructing another collector replaces them for every
        /// instance.
        /// </summary>
        public delegate void SetTextCallback(string text, Color color);
        public static SetTextCallback SetText;
        public delegate void UpdateFinishedCallback(bool passed, bool reconnectionRequired);
        public static UpdateFinishedCallback UpdateFinished;
        public delegate void ProgressCallback(int progress, int color);
        public static ProgressCallback ReportProgress;

        /// <summary>
        /// Clearing the MIN handlers first means replies reach only this collector's four handlers
        /// and none left by earlier users of the same link. The timeout handler is subscribed once,
        /// here.
        /// </summary>
        public CalberenDeviceInfoCollector(CalberenDevice device, MIN Min, SetTextCallback setTextCallback, ProgressCallback progressCallback, UpdateFinishedCallback updateFinished)
        {
            calberenDevice = device;
            SetText = setTextCallback;
            ReportProgress = progressCallback;
            UpdateFinished = updateFinished;
            retryCount = 0;
            timeoutTimer.Elapsed += OnTimeoutTimerElapsed;
            min = Min;
            min.ClearAllHandlers();

            min.TaskMiscGetMcuFwVersionIndHandler = new MIN.MinResponseHandler(GetMcuSwVersionIndHandler);
            min.TaskRtxGetSwVersionIndHandler = new MIN.MinResponseHandler(GetRtxSwVersionIndHandler);
            min.TaskMiscGetDanteInfoCfmHandler = new MIN.MinResponseHandler(GetDanteInfoCfmHandler);
            min.TaskMiscGetDanteInfoIndHandler = new MIN.MinResponseHandler(GetDanteInfoIndHandler);
        }

        public void CollectInfo()
        {
            byte[] MinPayload = MinFrameBuilder.GetMcuFwVersionFrame();
            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, MinPayload, (byte)MinPayload.Length);
            SetText?.Invoke("Getting MCU firmware version", Color.Black);
            // The interval is set after the send, so the 5000 ms interval also applies to every
            // later ResetTimeout in the chain.
            SetTimeout(5000);
        }

        /// <summary>
        /// Reads the major and minor numbers from payload bytes 2 and 3; the first two payload
        /// bytes are not read here.
        /// </summary>
        public void GetMcuSwVersionIndHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            calberenDevice.McuFwVersion.Major = payload[2];
            calberenDevice.McuFwVersion.Minor = payload[3];
            calberenDevice.McuFwVersion.Acquired = true;
            SetText?.Invoke("MCU firmware version " + calberenDevice.McuFwVersion.Major.ToString() + "." + calberenDevice.McuFwVersion.Minor.ToString(), Color.Black);
            byte[] MinPayload = MinFrameBuilder.GetRtxFwVersionFrame();
            MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_RTX, MinPayload, (byte)MinPayload.Length);
            SetText?.Invoke("Getting RTX firmware version", Color.Black);
        }

        public void GetRtxSwVersionIndHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            calberenDevice.RtxFwVersion.Major = payload[2];
            calberenDevice.RtxFwVersion.Minor = payload[3];
            calberenDevice.RtxFwVersion.Acquired = true;
            // Shown in hexadecimal, unlike the MCU version, so major 16 and minor 10 print as
            // 10.A.
            SetText?.Invoke("RTX firmware version " + calberenDevice.RtxFwVersion.Major.ToString("X") + "." + calberenDevice.RtxFwVersion.Minor.ToString("X"), Color.Black);
            // Only hubs go on to the Dante query; every other product type ends the chain here as
            // a success.
            if (calberenDevice.ProductType == PRODUCT_TYPE.HUB)
            {
                byte[] MinPayload = MinFrameBuilder.GetDanteInfoFrame();
                MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, MinPayload, (byte)MinPayload.Length);
            }
            else
            {
                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }
        }

        /// <summary>
        /// Parses a fixed layout: general info in bytes 2 to 46 and manufacturer info in bytes 47
        /// to 87. Each 32-bit field is reversed before BitConverter reads it, so on a little-endian
        /// host the bytes 00 00 01 02 give 258. Each acquired flag counts only when its byte equals
        /// 1.
        /// </summary>
        public void GetDanteInfoIndHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            Array.Copy(payload, 2, calberenDevice.danteDeviceInfo.generalInfo.modelId, 0, 8);
            calberenDevice.danteDeviceInfo.generalInfo.softwareVersion = BitConverter.ToUInt32(payload.Skip(10).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.softwareBuild = BitConverter.ToUInt32(payload.Skip(14).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.firmwareVersion = BitConverter.ToUInt32(payload.Skip(18).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.firmwareBuild = BitConverter.ToUInt32(payload.Skip(22).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.bootloaderVersion = BitConverter.ToUInt32(payload.Skip(26).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.bootloaderBuild = BitConverter.ToUInt32(payload.Skip(30).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.apiVersion = BitConverter.ToUInt32(payload.Skip(34).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.capabilityFlags = BitConverter.ToUInt32(payload.Skip(38).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.statusFlags = BitConverter.ToUInt32(payload.Skip(42).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.generalInfo.acquired = (payload[46] == 1) ? true : false;

            Array.Copy(payload, 47, calberenDevice.danteDeviceInfo.manufacturerInfo.modelId, 0, 8);
            Array.Copy(payload, 55, calberenDevice.danteDeviceInfo.manufacturerInfo.manufacturerId, 0, 8);
            calberenDevice.danteDeviceInfo.manufacturerInfo.softwareVersion = BitConverter.ToUInt32(payload.Skip(63).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.softwareBuild = BitConverter.ToUInt32(payload.Skip(67).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.firmwareVersion = BitConverter.ToUInt32(payload.Skip(71).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.firmwareBuild = BitConverter.ToUInt32(payload.Skip(75).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.capabilityFlags = BitConverter.ToUInt32(payload.Skip(79).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.modelVersion = BitConverter.ToUInt32(payload.Skip(83).Take(4).Reverse().ToArray(), 0);
            calberenDevice.danteDeviceInfo.manufacturerInfo.acquired = (payload[87] == 1) ? true : false;

            // Set on every indication, even when the details are incomplete and a retry follows.
            calberenDevice.danteDeviceInfo.present = true;
            if (calberenDevice.danteDeviceInfo.manufacturerInfo.acquired && calberenDevice.danteDeviceInfo.generalInfo.acquired)
            {
                string modelID = Encoding.UTF8.GetString(calberenDevice.danteDeviceInfo.generalInfo.modelId, 0, 8);
                // Any other model ID leaves channelCount as it was, which is UNDEFINED for a fresh
                // DanteDeviceInfo.
                if (modelID == "Ultimo2X")
                    calberenDevice.danteDeviceInfo.channelCount = DanteDeviceInfo.DANTE_CHANNEL_COUNT.TWO_CHANNEL;
                else if (modelID == "Ultimo4X")
                    calberenDevice.danteDeviceInfo.channelCount = DanteDeviceInfo.DANTE_CHANNEL_COUNT.FOUR_CHANNEL;
                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }
            else
            {
                // Incomplete details are re-requested up to three times, 3000 ms apart, and the
                // fourth incomplete answer reports failure. The sleep blocks whichever thread
                // delivered the reply, while the restarted 5000 ms timer keeps running.
                if (retryCount < 3)
                {
                    retryCount++;
                    Thread.Sleep(3000);
                    byte[] MinPayload = MinFrameBuilder.GetDanteInfoFrame();
                    MIN.min_send_frame(ref min.Ctx, (byte)MinFrameBuilder.taskIDs.TASK_MISC, MinPayload, (byte)MinPayload.Length);
                }
                else
                {
                    timeoutTimer.Stop();
                    UpdateFinished(false, false);
                }
            }
        }

        /// <summary>
        /// A confirmation with any status other than not-present only restarts the timeout and
        /// leaves the chain waiting for the indication. Not-present ends the chain as a success
        /// with present cleared.
        /// </summary>
        public void GetDanteInfoCfmHandler(byte[] payload, int len_payload)
        {
            ResetTimeout();
            if (payload[2] == (byte)MinFrameBuilder.MISCCfm_Status.TASK_MISC_NOT_PRESENT)
            {
                calberenDevice.danteDeviceInfo.present = false;
                timeoutTimer.Stop();
                UpdateFinished(true, false);
            }
        }

        private void SetTimeout(double interval)
        {
            timeoutTimer.Stop();
            timeoutTimer.Interval = interval;
            timeoutTimer.Start();
        }

        /// <summary>
        /// Stop then Start restarts the countdown at the current interval, so each reply buys
        /// another full 5000 ms.
        /// </summary>
        private void ResetTimeout()
        {
            timeoutTimer.Stop();
            timeoutTimer.Start();
        }

        /// <summary>
        /// Raised on a thread-pool thread because the timer has no synchronizing object, so
        /// UpdateFinished can run off the caller's thread here. Stopping first keeps the
        /// auto-resetting timer from reporting failure again.
        /// </summary>
        private void OnTimeoutTimerElapsed(object sender, ElapsedEventArgs e)
        {
            timeoutTimer.Stop();
            UpdateFinished(false, false);
        }

        /// <summary>
        /// Counts Dante re-requests; it starts at zero per collector and is only ever incremented,
        /// so the three retries cover the collector's whole lifetime.
        /// </summary>
        private int retryCount;
        private MIN min;
        private CalberenDevice calberenDevice;
        private System.Timers.Timer timeoutTimer = new System.Timers.Timer();
    }
}
