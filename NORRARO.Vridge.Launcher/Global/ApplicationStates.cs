/*
 * The launcher's shared state: the main window's view and the connection state, read and set by
 * the view-models.
 */
using NORRARO.Vridge.Launcher.Enums;

namespace NORRARO.Vridge.Launcher.Global
{
    public static class ApplicationStates
    {
        public static ViewState ViewState { get; set; }
        public static ConnectionState ConnectionState { get; set; }
    }
}
