/*
 * Holds MediaFoundation codec API GUIDs: the ICodecAPI interface id, plus property keys for rate
 * control mode, forced key frames and GOP size, for code that configures an encoder.
 */
using System;

namespace NORRARO.Vridge.Transmission
{
    internal class MFExternExtended
    {
        public static readonly Guid IID_ICodecAPI = new Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA");

        public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new Guid("1C0608E9-370C-4710-8A58-CB6181C42423");
        public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new Guid("398C1B98-8353-475A-9EF2-8F265D260345");
        public static readonly Guid CODECAPI_AVEncMPVGOPSize = new Guid("95F31B26-95A4-41AA-9303-246A7FC6EEF1");
    }
}
