/*
 * Wraps a native MIN framing library loaded from TestLib.dll and routes the frames it decodes to
 * per-operation handlers. The constructor initialises the native context held in Ctx and then
 * registers three static callbacks with the library: the transmit-byte and transmit-finished
 * callbacks supplied by the caller, and MinApplicationHandler as the receive path. Callers then
 * pass this same Ctx by reference to the send and poll imports, so receive and transmit state
 * carries over from one call to the next. Each decoded frame is copied into a managed array and
 * raised through the MinApplicationFrameReceived event. It is then dispatched on its task ID,
 * subtask byte and response byte to one of the Cfm or Ind handler fields, all of which start out
 * null.
 */
using System;
using System.Runtime.InteropServices;
using static DalmeTo.MIN;

namespace DalmeTo
{
    /// <summary>
    /// The three callback fields are static, so every instance shares them, and each constructor
    /// overwrites MinAppCb to reference its own MinApplicationHandler. The handler fields, the
    /// event and Ctx stay per instance.
    /// </summary>
    public class MIN
    {
        /// <summary>
        /// Signature of the transmit-byte handler that is handed to the native library through
        /// SetMinTxByteHandlerCallback. Each call carries a single byte together with the port
        /// number of the context it belongs to, so one handler can serve several ports.
        /// </summary>
        public delegate void MinTxByteCallback(byte port, byte byte_to_send);
        /// <summary>
        /// Static so that the delegate stays referenced after it has been handed to native code. A
        /// delegate with no managed reference can be garbage-collected while native code still
        /// holds its function pointer, and a later call through that pointer would then fail.
        /// </summary>
        public static MinTxByteCallback MinTxCb;

        /// <summary>
        /// Carries only the port and no data, so the handler learns which context has finished
        /// sending but not what was sent.
        /// </summary>
        public delegate void MinTxFinishedCallback(byte port);
        /// <summary>
        /// Held statically for the same lifetime reason as MinTxCb, and reassigned from the
        /// caller's argument on every construction.
        /// </summary>
        public static MinTxFinishedCallback MinTxFinishedCb;

        /// <summary>
        /// The payload arrives as a raw pointer into native memory with a byte-sized length, so at
        /// most 255 bytes, the same size as the SizeConst of rx_frame_payload_buf. Managed code has
        /// to copy the bytes out before using them, as MinApplicationHandler does with
        /// Marshal.Copy.
        /// </summary>
        public delegate void MinApplicationCallback(byte min_id, IntPtr payload, byte len_payload, byte port);
        /// <summary>
        /// Holds a delegate bound to an instance method, so while this field references it, the MIN
        /// object behind it also stays reachable.
        /// </summary>
        public static MinApplicationCallback MinAppCb;

        /// <summary>
        /// The handler fields come in pairs, one for the Cfm and one for the Ind response type, and
        /// MinApplicationHandler picks between them by comparing payload byte 0 with CFM_TYPE_MASK
        /// or IND_TYPE_MASK. They are plain public delegate fields rather than events, so =
        /// replaces whatever was there, += builds a multicast delegate, and any code holding the
        /// object can invoke or clear them. The TASK_MISC group has nine pairs.
        /// </summary>
        public MinResponseHandler TaskMiscCheckDantePresentCfmHandler;
        public MinResponseHandler TaskMiscCheckDantePresentIndHandler;
        public MinResponseHandler TaskMiscGetAudinateFwVersionCfmHandler;
        public MinResponseHandler TaskMiscGetAudinateFwVersionIndHandler;
        public MinResponseHandler TaskMiscGetDanteFwVersionCfmHandler;
        public MinResponseHandler TaskMiscGetDanteFwVersionIndHandler;
        public MinResponseHandler TaskMiscGetDanteInfoCfmHandler;
        public MinResponseHandler TaskMiscGetDanteInfoIndHandler;
        public MinResponseHandler TaskMiscGetMcuFwVersionCfmHandler;
        public MinResponseHandler TaskMiscGetMcuFwVersionIndHandler;
        public MinResponseHandler TaskMiscResetDanteCfmHandler;
        public MinResponseHandler TaskMiscResetDanteIndHandler;
        public MinResponseHandler TaskMiscResetMcuCfmHandler;
        public MinResponseHandler TaskMiscResetMcuIndHandler;
        public MinResponseHandler TaskMiscSendDanteFwPacketCfmHandler;
        public MinResponseHandler TaskMiscSendDanteFwPacketIndHandler;
        public MinResponseHandler TaskMiscStartDanteFwUpgradeCfmHandler;
        public MinResponseHandler TaskMiscStartDanteFwUpgradeIndHandler;
        /// <summary>
        /// TASK_FLASH group, five pairs, reached only when min_id casts to TASK_FLASH and byte 1
        /// casts to a FlashSubtaskIDs member with a case.
        /// </summary>
        public MinResponseHandler TaskFlashEraseInactiveBankCfmHandler;
        public MinResponseHandler TaskFlashEraseInactiveBankIndHandler;
        public MinResponseHandler TaskFlashFlipFlashBanksCfmHandler;
        public MinResponseHandler TaskFlashFlipFlashBanksIndHandler;
        public MinResponseHandler TaskFlashGetInactiveBankCrcCfmHandler;
        public MinResponseHandler TaskFlashGetInactiveBankCrcIndHandler;
        public MinResponseHandler TaskFlashReadInactiveBankCfmHandler;
        public MinResponseHandler TaskFlashReadInactiveBankIndHandler;
        public MinResponseHandler TaskFlashWriteInactiveBankCfmHandler;
        public MinResponseHandler TaskFlashWriteInactiveBankIndHandler;
        /// <summary>
        /// TASK_NOR group, thirteen pairs. ReadNvs and WriteNvs also appear in the RTX group, but
        /// those are separate fields, and which pair runs is decided by the frame's min_id alone.
        /// </summary>
        public MinResponseHandler TaskNorCalculateCrcCfmHandler;
        public MinResponseHandler TaskNorCalculateCrcIndHandler;
        public MinResponseHandler TaskNorEraseFileCfmHandler;
        public MinResponseHandler TaskNorEraseFileIndHandler;
        public MinResponseHandler TaskNorEraseHwDescriptorCfmHandler;
        public MinResponseHandler TaskNorEraseHwDescriptorIndHandler;
        public MinResponseHandler TaskNorReadFileCfmHandler;
        public MinResponseHandler TaskNorReadFileIndHandler;
        public MinResponseHandler TaskNorReadHwDescriptorCfmHandler;
        public MinResponseHandler TaskNorReadHwDescriptorIndHandler;
        public MinResponseHandler TaskNorReadNvsCfmHandler;
        public MinResponseHandler TaskNorReadNvsIndHandler;
        public MinResponseHandler TaskNorSetParamPageDefaultCfmHandler;
        public MinResponseHandler TaskNorSetParamPageDefaultIndHandler;
        public MinResponseHandler TaskNorVerifyFileCfmHandler;
        public MinResponseHandler TaskNorVerifyFileIndHandler;
        public MinResponseHandler TaskNorWriteChecksumCfmHandler;
        public MinResponseHandler TaskNorWriteChecksumIndHandler;
        public MinResponseHandler TaskNorWriteFileCfmHandler;
        public MinResponseHandler TaskNorWriteFileIndHandler;
        public MinResponseHandler TaskNorWriteHwDescriptorCfmHandler;
        public MinResponseHandler TaskNorWriteHwDescriptorIndHandler;
        public MinResponseHandler TaskNorWriteNvsCfmHandler;
        public MinResponseHandler TaskNorWriteNvsIndHandler;
        public MinResponseHandler TaskNorWriteTrueFileSizeCfmHandler;
        public MinResponseHandler TaskNorWriteTrueFileSizeIndHandler;
        /// <summary>
        /// TASK_RTX group, twenty-two pairs and the largest group. Every pair has a matching case
        /// in the RTX branch of MinApplicationHandler.
        /// </summary>
        public MinResponseHandler TaskRtxDebugMessageCfmHandler;
        public MinResponseHandler TaskRtxDebugMessageIndHandler;
        public MinResponseHandler TaskRtxEnableAudioPowerMeterCfmHandler;
        public MinResponseHandler TaskRtxEnableAudioPowerMeterIndHandler;
        public MinResponseHandler TaskRtxGetAudioLevelCfmHandler;
        public MinResponseHandler TaskRtxGetAudioLevelIndHandler;
        public MinResponseHandler TaskRtxGetConnectionQualityCfmHandler;
        public MinResponseHandler TaskRtxGetConnectionQualityIndHandler;
        public MinResponseHandler TaskRtxGetDeviceNameCfmHandler;
        public MinResponseHandler TaskRtxGetDeviceNameIndHandler;
        public MinResponseHandler TaskRtxGetMuteStateCfmHandler;
        public MinResponseHandler TaskRtxGetMuteStateIndHandler;
        public MinResponseHandler TaskRtxGetPowerModeCfmHandler;
        public MinResponseHandler TaskRtxGetPowerModeIndHandler;
        public MinResponseHandler TaskRtxGetRfIdCfmHandler;
        public MinResponseHandler TaskRtxGetRfIdIndHandler;
        public MinResponseHandler TaskRtxGetRfLevelCfmHandler;
        public MinResponseHandler TaskRtxGetRfLevelIndHandler;
        public MinResponseHandler TaskRtxGetRtxStateCfmHandler;
        public MinResponseHandler TaskRtxGetRtxStateIndHandler;
        public MinResponseHandler TaskRtxGetSwVersionCfmHandler;
        public MinResponseHandler TaskRtxGetSwVersionIndHandler;
        public MinResponseHandler TaskRtxInitiatePairingCfmHandler;
        public MinResponseHandler TaskRtxInitiatePairingIndHandler;
        public MinResponseHandler TaskRtxReadNvsCfmHandler;
        public MinResponseHandler TaskRtxReadNvsIndHandler;
        public MinResponseHandler TaskRtxSendFwuPacketCfmHandler;
        public MinResponseHandler TaskRtxSendFwuPacketIndHandler;
        public MinResponseHandler TaskRtxSetupSubscriptionCfmHandler;
        public MinResponseHandler TaskRtxSetupSubscriptionIndHandler;
        public MinResponseHandler TaskRtxSetDectModeCfmHandler;
        public MinResponseHandler TaskRtxSetDectModeIndHandler;
        public MinResponseHandler TaskRtxSetMuteStateCfmHandler;
        public MinResponseHandler TaskRtxSetMuteStateIndHandler;
        public MinResponseHandler TaskRtxSetPairingCfmHandler;
        public MinResponseHandler TaskRtxSetPairingIndHandler;
        public MinResponseHandler TaskRtxSetRfLevelCfmHandler;
        public MinResponseHandler TaskRtxSetRfLevelIndHandler;
        public MinResponseHandler TaskRtxSetRtxStateCfmHandler;
        public MinResponseHandler TaskRtxSetRtxStateIndHandler;
        public MinResponseHandler TaskRtxSwitchUsbToRtxCfmHandler;
        public MinResponseHandler TaskRtxSwitchUsbToRtxIndHandler;
        public MinResponseHandler TaskRtxWriteNvsCfmHandler;
        public MinResponseHandler TaskRtxWriteNvsIndHandler;
        /// <summary>
        /// TASK_UI group, three pairs. Across the five groups there are 52 pairs; ClearAllHandlers
        /// clears each of them, and exactly one subtask case in MinApplicationHandler reaches each
        /// pair.
        /// </summary>
        public MinResponseHandler TaskUiGetButtonStateCfmHandler;
        public MinResponseHandler TaskUiGetButtonStateIndHandler;
        public MinResponseHandler TaskUiSetLedAppControlStateCfmHandler;
        public MinResponseHandler TaskUiSetLedAppControlStateIndHandler;
        public MinResponseHandler TaskUiSetStatusLedStateCfmHandler;
        public MinResponseHandler TaskUiSetStatusLedStateIndHandler;

        /// <summary>
        /// Every invocation in this file passes the whole copied payload, including the response
        /// byte at index 0 and the subtask byte at index 1, with len_payload equal to
        /// payload.Length. A handler reading the bytes that follow the two dispatch bytes starts at
        /// index 2.
        /// </summary>
        public delegate void MinResponseHandler(byte[] payload, int len_payload);

        /// <summary>
        /// Raised for every frame that reaches MinApplicationHandler with at least two payload
        /// bytes, before typed dispatch and whatever its outcome. Subscribers therefore also see
        /// frames whose IDs match no case and frames whose handler field is null.
        /// </summary>
        public event MinApplicationFrameReceivedHandler MinApplicationFrameReceived;

        /// <summary>
        /// Uses the usual sender and arguments shape; sender is the MIN instance that received the
        /// frame.
        /// </summary>
        public delegate void MinApplicationFrameReceivedHandler(object sender, MinApplicationFrameReceivedEventArgs e);

        /// <summary>
        /// Pack = 1 removes padding, and with a single UInt32 member the struct is 4 bytes in
        /// either case. Its only field is private, so managed code cannot read the CRC. Its 4 bytes
        /// still occupy a slot in the marshalled layout of min_context, so removing it would shift
        /// every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct crc32_context
        {
            /* The current CRC */
            UInt32 crc;
        }

        /// <summary>
        /// No StructLayout attribute is given, but C# structs default to sequential layout, so the
        /// fields are marshalled in declaration order. Reordering, adding or removing any field,
        /// the private ones included, changes the offsets the native functions see. Because
        /// rx_frame_payload_buf is a managed array marshalled as an inline 255-byte block, the
        /// struct is not blittable, so each ref call copies it into native memory and back out
        /// again.
        /// </summary>
        public struct min_context
        {
            /* Receiving header byte count */
            public byte rx_header_bytes_seen;

            /* Receiving state machine */
            public byte rx_frame_state;

            /* Receiving payload */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 255)] public byte[] rx_frame_payload_buf;

            /* Receiving frame's checksum */
            UInt32 rx_frame_checksum;

            /* Receiving frame's payload byte count */
            public byte rx_frame_payload_bytes;

            /* Receiving frame's current ID and control flag */
            public byte rx_frame_id_control;

            /* Receiving frame's current sequence number */
            public byte rx_frame_seq;

            /* Receiving frame's current length */
            public byte rx_frame_length;

            /* The CRC used for receiving frames */
            crc32_context rx_checksum;

            /* The CRC used for sending frames */
            crc32_context tx_checksum;

            /* Control flag to say a MIN frame has been received */
            public byte rx_control;

            /* Counter for how many header bytes we're supposed to send */
            public byte tx_header_byte_countdown;

            /// <summary>
            /// Filled in through min_init_context. Port bytes arriving in the callbacks can be
            /// compared with this value to tell one context from another.
            /// </summary>
            public byte port;
        };

        /// <summary>
        /// A field rather than a property, so ref Ctx passes this object's own storage, and the
        /// changes the native side makes to the receive state and counters are written back into
        /// it. Passing a copy of Ctx instead would lose that progress between one min_poll call and
        /// the next.
        /// </summary>
        public min_context Ctx;

        #region MIN DLL Imports

        /// <summary>
        /// All the imports share these settings. The DLL is located on the first call, not when the
        /// class loads, so a missing TestLib.dll shows up as a DllNotFoundException from whichever
        /// import runs first, normally min_init_context in the constructor. StdCall has to match
        /// the calling convention of the native exports.
        /// </summary>
        [DllImport("TestLib.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void SetMinTxByteHandlerCallback(MinTxByteCallback fn);

        [DllImport("TestLib.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void SetMinTxFinishedHandlerCallback(MinTxFinishedCallback fn);

        /// <summary>
        /// Registers the delegate through which native code delivers decoded frames. The
        /// constructor passes MinAppCb, which is bound to MinApplicationHandler.
        /// </summary>
        [DllImport("TestLib.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void SetMinAppHandlerCallback(MinApplicationCallback fn);

        /// <summary>
        /// Fills the managed Ctx through ref. The constructor calls it before registering any
        /// callback.
        /// </summary>
        [DllImport("TestLib.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void min_init_context(ref min_context self, byte port);

        /// <summary>
        /// [In] marshals the array to native code only, so any changes made there are not copied
        /// back. payload_len is a byte, so at most 255, and it is passed separately rather than
        /// taken from the array's length.
        /// </summary>
        [DllImport("TestLib.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void min_send_frame(ref min_context self, byte min_id, [In]byte[] payload, byte payload_len);

        /// <summary>
        /// MarshalAs LPStr overrides CharSet.Unicode for this parameter. The string is converted to
        /// a null-terminated buffer of one byte per character in the system ANSI code page, and
        /// payload_len is passed independently of that conversion.
        /// </summary>
        [DllImport("TestLib.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void min_queue_frame(ref min_context self, byte min_id, [MarshalAs(UnmanagedType.LPStr)] string payload, byte payload_len);

        /// <summary>
        /// Takes the bytes received from the transport together with their count as a uint. Decoded
        /// frames reach managed code only through the application callback registered in the
        /// constructor, that is, MinApplicationHandler.
        /// </summary>
        [DllImport("TestLib.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern void min_poll(ref min_context self, [In]byte[] buf, uint buf_len);

        #endregion

        /// <summary>
        /// The port number is stored in Ctx. The callbacks are registered after
        /// the context is initialised and replace those of any earlier MIN instance.
        /// </summary>
        public MIN(MinTxByteCallback minTxByteCallback, MinTxFinishedCallback minTxFinishedCallback, byte port)
        {
            // The handler fields of a new object are already null, so after construction no typed
            // handler runs until the caller assigns one. Frames still raise
            // MinApplicationFrameReceived in the meantime.
            ClearAllHandlers();

            // Runs first, so Ctx holds its port and initial state before the static callbacks are
            // pointed at this instance.
            min_init_context(ref Ctx, port);

            // Storing the caller's delegates in the static fields before passing them to native
            // code keeps them referenced after the setter calls return.
            MinTxCb = minTxByteCallback;
            MinTxFinishedCb = minTxFinishedCallback;
            // Creates a delegate bound to this instance and stores it statically. A delegate
            // created inline inside the setter call would have no managed reference left once that
            // call returned.
            MinAppCb = new MinApplicationCallback(MinApplicationHandler);
            SetMinTxByteHandlerCallback(MinTxCb);
            SetMinTxFinishedHandlerCallback(MinTxFinishedCb);
            SetMinAppHandlerCallback(MinAppCb);
        }

        /// <summary>
        /// Sets each of the 104 typed handler fields to null. It leaves MinApplicationFrameReceived
        /// subscribers and the static callbacks untouched, so afterwards frames are still copied
        /// and raised as events, but no typed handler runs. This list has to match the declarations
        /// one for one: a field added above but not here would survive a clear.
        /// </summary>
        public void ClearAllHandlers()
        {
            TaskMiscCheckDantePresentCfmHandler = null;
            TaskMiscCheckDantePresentIndHandler = null;
            TaskMiscGetAudinateFwVersionCfmHandler = null;
            TaskMiscGetAudinateFwVersionIndHandler = null;
            TaskMiscGetDanteFwVersionCfmHandler = null;
            TaskMiscGetDanteFwVersionIndHandler = null;
            TaskMiscGetDanteInfoCfmHandler = null;
            TaskMiscGetDanteInfoIndHandler = null;
            TaskMiscGetMcuFwVersionCfmHandler = null;
            TaskMiscGetMcuFwVersionIndHandler = null;
            TaskMiscResetDanteCfmHandler = null;
            TaskMiscResetDanteIndHandler = null;
            TaskMiscResetMcuCfmHandler = null;
            TaskMiscResetMcuIndHandler = null;
            TaskMiscSendDanteFwPacketCfmHandler = null;
            TaskMiscSendDanteFwPacketIndHandler = null;
            TaskMiscStartDanteFwUpgradeCfmHandler = null;
            TaskMiscStartDanteFwUpgradeIndHandler = null;
            TaskFlashEraseInactiveBankCfmHandler = null;
            TaskFlashEraseInactiveBankIndHandler = null;
            TaskFlashFlipFlashBanksCfmHandler = null;
            TaskFlashFlipFlashBanksIndHandler = null;
            TaskFlashGetInactiveBankCrcCfmHandler = null;
            TaskFlashGetInactiveBankCrcIndHandler = null;
            TaskFlashReadInactiveBankCfmHandler = null;
            TaskFlashReadInactiveBankIndHandler = null;
            TaskFlashWriteInactiveBankCfmHandler = null;
            TaskFlashWriteInactiveBankIndHandler = null;
            TaskNorCalculateCrcCfmHandler = null;
            TaskNorCalculateCrcIndHandler = null;
            TaskNorEraseFileCfmHandler = null;
            TaskNorEraseFileIndHandler = null;
            TaskNorEraseHwDescriptorCfmHandler = null;
            TaskNorEraseHwDescriptorIndHandler = null;
            TaskNorReadFileCfmHandler = null;
            TaskNorReadFileIndHandler = null;
            TaskNorReadHwDescriptorCfmHandler = null;
            TaskNorReadHwDescriptorIndHandler = null;
            TaskNorReadNvsCfmHandler = null;
            TaskNorReadNvsIndHandler = null;
            TaskNorSetParamPageDefaultCfmHandler = null;
            TaskNorSetParamPageDefaultIndHandler = null;
            TaskNorVerifyFileCfmHandler = null;
            TaskNorVerifyFileIndHandler = null;
            TaskNorWriteChecksumCfmHandler = null;
            TaskNorWriteChecksumIndHandler = null;
            TaskNorWriteFileCfmHandler = null;
            TaskNorWriteFileIndHandler = null;
            TaskNorWriteHwDescriptorCfmHandler = null;
            TaskNorWriteHwDescriptorIndHandler = null;
            TaskNorWriteNvsCfmHandler = null;
            TaskNorWriteNvsIndHandler = null;
            TaskNorWriteTrueFileSizeCfmHandler = null;
            TaskNorWriteTrueFileSizeIndHandler = null;
            TaskRtxDebugMessageCfmHandler = null;
            TaskRtxDebugMessageIndHandler = null;
            TaskRtxEnableAudioPowerMeterCfmHandler = null;
            TaskRtxEnableAudioPowerMeterIndHandler = null;
            TaskRtxGetAudioLevelCfmHandler = null;
            TaskRtxGetAudioLevelIndHandler = null;
            TaskRtxGetConnectionQualityCfmHandler = null;
            TaskRtxGetConnectionQualityIndHandler = null;
            TaskRtxGetDeviceNameCfmHandler = null;
            TaskRtxGetDeviceNameIndHandler = null;
            TaskRtxGetMuteStateCfmHandler = null;
            TaskRtxGetMuteStateIndHandler = null;
            TaskRtxGetPowerModeCfmHandler = null;
            TaskRtxGetPowerModeIndHandler = null;
            TaskRtxGetRfIdCfmHandler = null;
            TaskRtxGetRfIdIndHandler = null;
            TaskRtxGetRfLevelCfmHandler = null;
            TaskRtxGetRfLevelIndHandler = null;
            TaskRtxGetRtxStateCfmHandler = null;
            TaskRtxGetRtxStateIndHandler = null;
            TaskRtxGetSwVersionCfmHandler = null;
            TaskRtxGetSwVersionIndHandler = null;
            TaskRtxInitiatePairingCfmHandler = null;
            TaskRtxInitiatePairingIndHandler = null;
            TaskRtxReadNvsCfmHandler = null;
            TaskRtxReadNvsIndHandler = null;
            TaskRtxSendFwuPacketCfmHandler = null;
            TaskRtxSendFwuPacketIndHandler = null;
            TaskRtxSetupSubscriptionCfmHandler = null;
            TaskRtxSetupSubscriptionIndHandler = null;
            TaskRtxSetDectModeCfmHandler = null;
            TaskRtxSetDectModeIndHandler = null;
            TaskRtxSetMuteStateCfmHandler = null;
            TaskRtxSetMuteStateIndHandler = null;
            TaskRtxSetPairingCfmHandler = null;
            TaskRtxSetPairingIndHandler = null;
            TaskRtxSetRfLevelCfmHandler = null;
            TaskRtxSetRfLevelIndHandler = null;
            TaskRtxSetRtxStateCfmHandler = null;
            TaskRtxSetRtxStateIndHandler = null;
            TaskRtxSwitchUsbToRtxCfmHandler = null;
            TaskRtxSwitchUsbToRtxIndHandler = null;
            TaskRtxWriteNvsCfmHandler = null;
            TaskRtxWriteNvsIndHandler = null;
            TaskUiGetButtonStateCfmHandler = null;
            TaskUiGetButtonStateIndHandler = null;
            TaskUiSetLedAppControlStateCfmHandler = null;
            TaskUiSetLedAppControlStateIndHandler = null;
            TaskUiSetStatusLedStateCfmHandler = null;
            TaskUiSetStatusLedStateIndHandler = null;
        }

        /// <summary>
        /// Receives each decoded frame from the native library through MinAppCb. It copies the
        /// payload, raises the event and then walks three nested switches: min_id chooses the task
        /// group, byte 1 chooses the subtask within that group's own enum, and byte 0 chooses
        /// whether the Cfm or the Ind handler runs. A value that matches no case falls to a default
        /// that does nothing, which leaves the event as the only place the frame appears. Handlers
        /// run synchronously inside this callback, before control returns to native code.
        /// </summary>
        public void MinApplicationHandler(byte min_id, IntPtr payload, byte len_payload, byte port)
        {
            // len_payload is a byte, so the array holds between 0 and 255 bytes.
            byte[] destination = new byte[len_payload];
            // Copies exactly len_payload bytes out of the native buffer. Handlers and event
            // subscribers receive only this managed array, never the native pointer.
            Marshal.Copy(payload, destination, 0, len_payload);
            // Indexing assumes at least two bytes. With len_payload 0, this line throws
            // IndexOutOfRangeException; with 1, the next line does. In both cases neither the
            // event nor any handler runs for that frame.
            byte response = destination[0];
            // Read as a plain byte here. It only gains meaning once it is cast to the enum of the
            // group that min_id selects.
            byte subtaskID = destination[1];
            // Built before dispatch from the raw min_id, the subtask byte, the response byte and
            // the copied array, so subscribers see the same bytes the typed handler will.
            MinApplicationFrameReceivedEventArgs e = new MinApplicationFrameReceivedEventArgs(min_id, subtaskID, response, destination);
            // Raised before the switch, so if a subscriber throws, the exception leaves this
            // method and the typed handler for that frame is never called.
            OnMinApplicationFrameReceived(e);

            // Casting a byte to an enum never throws in C#. A min_id with no named member becomes
            // an unnamed value, matches no case and reaches the outer default.
            switch ((MinFrameBuilder.taskIDs)min_id)
            {
                // Example: min_id TASK_MISC with a two-byte payload of CFM_TYPE_MASK then
                // TASK_MISC_RESET_MCU takes this branch, then the TASK_MISC_RESET_MCU case, and
                // ends in TaskMiscResetMcuCfmHandler(destination, 2).
                case MinFrameBuilder.taskIDs.TASK_MISC:
                    // Byte 1 is interpreted with MISCSubtaskIDs here. The same byte under another
                    // task ID is cast to that group's enum instead, so a subtask value only has to
                    // be distinct within its own group.
                    switch ((MinFrameBuilder.MISCSubtaskIDs)subtaskID)
                    {
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_CHECK_DANTE_PRESENT:
                            // The response byte is compared for equality, not tested with a
                            // bitwise AND. A byte that combines CFM_TYPE_MASK or IND_TYPE_MASK
                            // with any other set bit matches neither case and reaches only the
                            // event.
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    // ?. reads the field once and skips the call when it is null,
                                    // so an unassigned handler causes no exception and the frame
                                    // is simply not handed on.
                                    TaskMiscCheckDantePresentCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscCheckDantePresentIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                // Response values other than the two masks end here without
                                // effect. The same default appears in every response switch below.
                                default:
                                    break;
                            }
                            // C# does not allow one case section to fall through into the next, so
                            // every section ends in break. This break ends only the subtask case;
                            // the break after the MISC switch is what ends the outer TASK_MISC
                            // case.
                            break;
                        // Example: min_id TASK_MISC with a six-byte payload whose byte 0 is
                        // IND_TYPE_MASK and byte 1 is TASK_MISC_GET_AUDINATE_FW_VERSION calls
                        // TaskMiscGetAudinateFwVersionIndHandler with all six bytes and 6. The Cfm
                        // field for the same subtask is not touched.
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_GET_AUDINATE_FW_VERSION:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskMiscGetAudinateFwVersionCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscGetAudinateFwVersionIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_GET_DANTE_FW_VERSION:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskMiscGetDanteFwVersionCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscGetDanteFwVersionIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_GET_DANTE_INFO:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskMiscGetDanteInfoCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscGetDanteInfoIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_GET_MCU_FW_VERSION:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskMiscGetMcuFwVersionCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscGetMcuFwVersionIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_RESET_DANTE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskMiscResetDanteCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscResetDanteIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_RESET_MCU:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskMiscResetMcuCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscResetMcuIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_SEND_DANTE_FW_PACKET:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskMiscSendDanteFwPacketCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscSendDanteFwPacketIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Only the field matching the response byte runs. Assigning just the Cfm
                        // handler for this subtask means Ind frames for it are seen by the event
                        // alone.
                        case MinFrameBuilder.MISCSubtaskIDs.TASK_MISC_START_DANTE_FW_UPGRADE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskMiscStartDanteFwUpgradeCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskMiscStartDanteFwUpgradeIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // MISC subtask bytes with no case here end up in this default, after the
                        // event has already carried the frame.
                        default:
                            break;
                    }
                    // Ends the TASK_MISC case of the outer switch.
                    break;
                // FLASH branch: byte 1 is cast to FlashSubtaskIDs, and five subtasks have cases.
                case MinFrameBuilder.taskIDs.TASK_FLASH:
                    switch ((MinFrameBuilder.FlashSubtaskIDs)subtaskID)
                    {
                        // Example: min_id TASK_FLASH with payload IND_TYPE_MASK,
                        // TASK_FLASH_ERASE_INACTIVE_BANK, then one more byte calls
                        // TaskFlashEraseInactiveBankIndHandler with the three-byte array and 3.
                        // The extra byte sits at index 2.
                        case MinFrameBuilder.FlashSubtaskIDs.TASK_FLASH_ERASE_INACTIVE_BANK:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskFlashEraseInactiveBankCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskFlashEraseInactiveBankIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.FlashSubtaskIDs.TASK_FLASH_FLIP_FLASH_BANKS:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskFlashFlipFlashBanksCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskFlashFlipFlashBanksIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.FlashSubtaskIDs.TASK_FLASH_GET_INACTIVE_BANK_CRC:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskFlashGetInactiveBankCrcCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskFlashGetInactiveBankCrcIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Reads and writes of the same area have separate pairs.
                        // TASK_FLASH_READ_INACTIVE_BANK and TASK_FLASH_WRITE_INACTIVE_BANK route
                        // to different fields, so assigning one pair leaves the other null.
                        case MinFrameBuilder.FlashSubtaskIDs.TASK_FLASH_READ_INACTIVE_BANK:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskFlashReadInactiveBankCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskFlashReadInactiveBankIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.FlashSubtaskIDs.TASK_FLASH_WRITE_INACTIVE_BANK:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskFlashWriteInactiveBankCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskFlashWriteInactiveBankIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // FLASH subtask bytes without a case stop here.
                        default:
                            break;
                    }
                    break;
                // NOR branch: byte 1 is cast to NORSubtaskIDs, which has thirteen handled
                // subtasks, more than any group except RTX.
                case MinFrameBuilder.taskIDs.TASK_NOR:
                    switch ((MinFrameBuilder.NORSubtaskIDs)subtaskID)
                    {
                        // Example: a six-byte NOR payload of CFM_TYPE_MASK, TASK_NOR_CALCULATE_CRC
                        // and four further bytes calls TaskNorCalculateCrcCfmHandler with the
                        // array and 6. The four bytes after the two dispatch bytes are at indices
                        // 2 to 5.
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_CALCULATE_CRC:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorCalculateCrcCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorCalculateCrcIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_ERASE_FILE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorEraseFileCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorEraseFileIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_ERASE_HW_DESCRIPTOR:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorEraseHwDescriptorCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorEraseHwDescriptorIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_READ_FILE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorReadFileCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorReadFileIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Read, write and erase of the same NOR item each have their own subtask
                        // and their own pair, so a caller that waits for each result assigns each
                        // pair separately.
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_READ_HW_DESCRIPTOR:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorReadHwDescriptorCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorReadHwDescriptorIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // TASK_NOR_READ_NVS here and TASK_RTX_READ_NVS in the RTX branch reach
                        // different pairs. A handler on TaskNorReadNvsCfmHandler never sees a
                        // frame whose min_id is TASK_RTX.
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_READ_NVS:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorReadNvsCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorReadNvsIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_SET_PARAM_PAGE_DEFAULT:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorSetParamPageDefaultCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorSetParamPageDefaultIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_VERIFY_FILE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorVerifyFileCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorVerifyFileIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_WRITE_CHECKSUM:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorWriteChecksumCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorWriteChecksumIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_WRITE_FILE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorWriteFileCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorWriteFileIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_WRITE_HW_DESCRIPTOR:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorWriteHwDescriptorCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorWriteHwDescriptorIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_WRITE_NVS:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorWriteNvsCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorWriteNvsIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Last NOR subtask case. Any other NOR subtask byte falls through to the
                        // default below.
                        case MinFrameBuilder.NORSubtaskIDs.TASK_NOR_WRITE_TRUE_FILE_SIZE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskNorWriteTrueFileSizeCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskNorWriteTrueFileSizeIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // NOR subtask bytes without a case stop here.
                        default:
                            break;
                    }
                    break;
                // RTX branch: byte 1 is cast to RTXSubtaskIDs, and twenty-two subtasks have cases.
                case MinFrameBuilder.taskIDs.TASK_RTX:
                    switch ((MinFrameBuilder.RTXSubtaskIDs)subtaskID)
                    {
                        // Example: min_id TASK_RTX with payload IND_TYPE_MASK,
                        // TASK_RTX_DEBUG_MESSAGE and ten further bytes calls
                        // TaskRtxDebugMessageIndHandler with the twelve-byte array and 12.
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_DEBUG_MESSAGE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxDebugMessageCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxDebugMessageIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_ENABLE_AUDIO_POWER_METER:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxEnableAudioPowerMeterCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxEnableAudioPowerMeterIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_AUDIO_LEVEL:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetAudioLevelCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetAudioLevelIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_CONNECTION_QUALITY:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetConnectionQualityCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetConnectionQualityIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_DEVICE_NAME:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetDeviceNameCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetDeviceNameIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Getting and setting the same RTX value are separate subtasks.
                        // TASK_RTX_GET_MUTE_STATE reaches only the GetMuteState pair, and
                        // TASK_RTX_SET_MUTE_STATE below reaches only the SetMuteState pair.
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_MUTE_STATE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetMuteStateCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetMuteStateIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_POWER_MODE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetPowerModeCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetPowerModeIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_RF_ID:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetRfIdCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetRfIdIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_RF_LEVEL:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetRfLevelCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetRfLevelIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_RTX_STATE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetRtxStateCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetRtxStateIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_GET_SW_VERSION:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxGetSwVersionCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxGetSwVersionIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_INITIATE_PAIRING:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxInitiatePairingCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxInitiatePairingIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // RTX counterpart of TASK_NOR_READ_NVS. The two are told apart solely by
                        // min_id, even if their subtask bytes happen to be equal.
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_READ_NVS:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxReadNvsCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxReadNvsIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // A response arriving here is handed on before the callback returns to
                        // native code. Work done in these handlers therefore delays the processing
                        // of this frame.
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SEND_FWU_PACKET:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxSendFwuPacketCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxSendFwuPacketIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SETUP_SUBSCRIPTION:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxSetupSubscriptionCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxSetupSubscriptionIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SET_DECT_MODE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxSetDectModeCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxSetDectModeIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SET_MUTE_STATE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxSetMuteStateCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxSetMuteStateIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SET_PAIRING:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxSetPairingCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxSetPairingIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SET_RF_LEVEL:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxSetRfLevelCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxSetRfLevelIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SET_RTX_STATE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxSetRtxStateCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxSetRtxStateIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Dispatched exactly like the other RTX cases, using the response byte of
                        // the frame.
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_SWITCH_USB_TO_RTX:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxSwitchUsbToRtxCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxSwitchUsbToRtxIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.RTXSubtaskIDs.TASK_RTX_WRITE_NVS:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskRtxWriteNvsCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskRtxWriteNvsIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // RTX subtask bytes without a case stop here.
                        default:
                            break;
                    }
                    break;
                // UI branch: byte 1 is cast to UISubtaskIDs, and three subtasks have cases.
                case MinFrameBuilder.taskIDs.TASK_UI:
                    switch ((MinFrameBuilder.UISubtaskIDs)subtaskID)
                    {
                        // Example: min_id TASK_UI with payload CFM_TYPE_MASK,
                        // TASK_UI_GET_BUTTON_STATE and one further byte calls
                        // TaskUiGetButtonStateCfmHandler with the three-byte array and 3.
                        case MinFrameBuilder.UISubtaskIDs.TASK_UI_GET_BUTTON_STATE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskUiGetButtonStateCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskUiGetButtonStateIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        case MinFrameBuilder.UISubtaskIDs.TASK_UI_SET_LED_APP_CONTROL_STATE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskUiSetLedAppControlStateCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskUiSetLedAppControlStateIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Last subtask case in the method. UI subtask bytes other than the three
                        // handled ones reach the default below.
                        case MinFrameBuilder.UISubtaskIDs.TASK_UI_SET_STATUS_LED_STATE:
                            switch ((MinFrameBuilder.SubtaskIDMasks)response)
                            {
                                case MinFrameBuilder.SubtaskIDMasks.CFM_TYPE_MASK:
                                    TaskUiSetStatusLedStateCfmHandler?.Invoke(destination, destination.Length);
                                    break;
                                case MinFrameBuilder.SubtaskIDMasks.IND_TYPE_MASK:
                                    TaskUiSetStatusLedStateIndHandler?.Invoke(destination, destination.Length);
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // UI subtask bytes without a case stop here.
                        default:
                            break;
                    }
                    break;
                // Any min_id other than the five task IDs handled above ends here. The frame has
                // still been raised as an event.
                default:
                    break;
            }
        }

        /// <summary>
        /// A derived class can override this to see or filter frames. An override that does not
        /// call the base implementation stops the event for every frame, but MinApplicationHandler
        /// still performs typed dispatch afterwards.
        /// </summary>
        protected virtual void OnMinApplicationFrameReceived(MinApplicationFrameReceivedEventArgs e)
        {
            // ?. reads the event once, so with no subscribers nothing happens. The sender passed
            // to subscribers is this MIN instance.
            MinApplicationFrameReceived?.Invoke(this, e);
        }
    }
}
