/*
 * Frame flag bits, where MustBeDelivered occupies bit 1, so its value is 2.
 */
using System;
using System.Text;

namespace NORRARO.Vridge.Transmission.Encoding.Encoders
{
    [Flags]
    enum FrameFlags
    {
        None = 0,
        MustBeDelivered = 1 << 1
    }
}
