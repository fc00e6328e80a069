namespace NORRARO.Vridge.SharedUtils
{
  /// <summary>
  /// Class that contains constant values that needs to be matched between updater and mgr
  /// </summary>
  public class StaticValues
  {
    public static readonly string ManualConnectionDeviceName = "Manual connection";
  }
}
