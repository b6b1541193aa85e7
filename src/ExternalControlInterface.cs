/*
 * Defines a frame type that splits an external-control payload into a separately passed task ID, a
 * mask byte, an ID byte and the remaining data.
 */
using System;
using System.Linq;

namespace DalmeTo
{
    class ExternalControlInterface
    {
        public ExternalControlInterface()
        { 
            
        }

        public class ExternalControlFrame
        {
            /// <summary>
            /// The empty form leaves Data null rather than an empty array.
            /// </summary>
            public ExternalControlFrame()
            {
                TaskID = 0;
                SubtaskIdMask = 0;
                SubtaskId = 0;
                Data = null;
            }
            /// <summary>
            /// data[0] becomes the mask and data[1] the subtask ID, and the rest is copied into
            /// Data. A 2-byte array gives an empty Data, and fewer than 2 bytes throws.
            /// </summary>
            public ExternalControlFrame(byte taskId, byte[] data)
            {
                TaskID = taskId;
                SubtaskIdMask = data[0];
                SubtaskId = data[1];
                Data = new ArraySegment<byte>(data, 2, data.Length - 2).ToArray();
            }
            public byte TaskID { get; private set; }
            public byte SubtaskId { get; private set; }
            public byte SubtaskIdMask { get; private set; }
            public byte[] Data { get; private set; }
        }
    }
}
