/*
 * Output contract that accepts FrameData through SubmitFrame and raises ClientChanged events.
 */
using System;
using NORRARO.Vridge.Transmission.Packets;

namespace NORRARO.Vridge.Transmission.IO.Interfaces
{
    interface IEncodedOutput
    {
        event EventHandler ClientChanged;
        void SubmitFrame(FrameData frame);
    }
}
