/*
 * Control contract where starting returns a StartStatus, RemoveVridge takes two optional switches
 * that default to false, ProbeAccess answers with a bool, and exit code and disposal are readable.
 */
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;


namespace NORRARO.Vridge.Transmission.Injection
{
    public interface IVridgeInjector
    {
        StartStatus StartWithVridge();
        void RemoveVridge(bool rebuildDropList = false, bool generateTutorialOnFail = false);
        bool ProbeAccess();
        int ProcessExitCode { get; }

        bool IsDisposed { get; }
    }
}
