namespace NORRARO.Vridge.SharedUtils
{
    /// <summary>
    /// AppType used by Telementry and Logger classes to identify which app is calling it
    /// </summary>
    public enum AppType
    {
        /// <summary>
        /// The name becomes part of the "Startup: " telemetry event, so renaming members changes
        /// event names.
        /// </summary>
        Vridge,
        Launcher,
        View,
        Internal
    }
}
