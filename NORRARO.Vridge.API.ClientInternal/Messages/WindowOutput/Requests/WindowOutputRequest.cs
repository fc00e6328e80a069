/*
 * Builds a window output request that either names a code, such as RequestTextureSpecs, or,
 * through the IntPtr constructor, asks for a new frame and carries the window handle as a 64-bit
 * value.
 */
using System;
using ProtoBuf;

namespace NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Requests
{
    [ProtoContract]
    public class WindowOutputRequest
    {
        [ProtoMember(1)] public WindowOutputRequestCode Code;

        // Only used when code = RequestNewFrame
        [ProtoMember(2)] public long Handle;

        public WindowOutputRequest(WindowOutputRequestCode code)
        {
            Code = code;
        }

        public WindowOutputRequest(IntPtr handle)
        {
            Code = WindowOutputRequestCode.RequestNewFrame;
            // ToInt64 widens a 32-bit pointer as well, so the field has one size in both 32-bit
            // and 64-bit processes.
            Handle = handle.ToInt64();
        }

        private WindowOutputRequest()
        {
        } // Serialization only
    }
}
