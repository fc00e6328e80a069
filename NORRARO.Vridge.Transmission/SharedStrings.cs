/*
 * Holds the names of the outgoing and incoming named pipes as constants.
 */
namespace NORRARO.Vridge.Transmission
{
    class SharedStrings
    {
        public const string PipeNameOut = "CyvoVexVridgeTransmissionPipeV1Out";
        public const string PipeNameIn = "CyvoVexVridgeTransmissionPipeV1In";
    }
}
