/*
 * Extension methods that set Media Foundation encoder properties through ICodecAPI, with each
 * SetValue wrapped so a failing HRESULT becomes an exception. The keyframe interval is turned into
 * a GOP size in frames. Keyframe requests catch two specific HRESULTs and only log a warning.
 */
using System;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.Transmission.Model.External;

namespace NORRARO.Vridge.Transmission.IO.Processing.Encoders.MediaFoundation
{
    internal static class MFExtensions
    {
        public static void SetKeyframeInterval(this ICodecAPI codec, float secondsInterval, int fps)
        {
            // For example 60 fps and a 2 second interval give a GOP of 120 frames; fractions are
            // truncated by the int cast.
            float gopSize = fps * secondsInterval;

            Helpers.ThrowOnHResultError(() =>
            {
                // Boxed as an int, so 0.5 seconds at 45 fps gives a GOP of 22 frames.
                object value = (int)gopSize;
                return codec.SetValue(MFExternExtended.CODECAPI_AVEncMPVGOPSize, ref value);
            });
        }

        public static void RequestKeyframe(this ICodecAPI codec)
        {
            try
            {
                Helpers.ThrowOnHResultError(() =>
                {
                    // Setting 1 asks the codec to force a keyframe for the next frame.
                    object value = 1;
                    return codec.SetValue(MFExternExtended.CODECAPI_AVEncVideoForceKeyFrame, ref value);
                });
            }
            catch (Exception ex) when (ex.HResult == -2147024809 || ex.HResult == -2146233088)
            {
                // Codec doesn't support keyframe requests.
                SharedLogger.Warn("Codec doesn't support keyframe requests.");
            }
        }
    }
}
