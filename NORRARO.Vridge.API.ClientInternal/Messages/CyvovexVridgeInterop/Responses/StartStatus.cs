/*
 * Lists the outcomes of a legacy game start. InteropProxy returns UndefinedError when no usable
 * reply arrives.
 */
namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses
{
    public enum StartStatus
    {
        Started = 0,
        AccessDenied = 1,
        IncorrectPath = 2,

        UndefinedError = 90
    }
}
