/*
 * Build version constants; VersionString appears in the startup log line.
 */
namespace NORRARO.Vridge.SharedUtils {
  public static class Version {
    public enum BuildType { Dev, Release }

    public const string VersionString = "2.8.0.0";
    public const string VersionReadable = "2.8.0";

    private const string Suffix = ""; // make this "" on a release build

    public const int EnforcedLegalVersion = 1;
  }
}
