using System.Linq;
using System.Reflection;

namespace NORRARO.Shared.Config.Vridge
{
    public static class VridgeReturnCodes
    {
        public const int Success = 0;
        public const int NoExe = -1;
        public const int NoKey = -2;
        public const int InvalidKey = -3;
        public const int InvalidKeyForMachineID = -4;
        public const int KeyHasNoVridge = -5;
        public const int KeyValidationFailed = -6;
        public const int KeyExpired = -7;

        public const int VideoFailure = -56549;
        public const int DebugNotAllowed = -500;
        public const int ProbeFailed = -101;
        public const int ExeCouldNotBeStarted = -201;
        public const int ClearFailed = -301;
        public const int StrongNameFailed = -1564;
        public const int TimeExpired = -402;
        public const int MachineIDFailed = -5534;
        public const int AMDDriverFailure = -7534;
        public const int ProcessExitCodeNotFound = -15614564;

        public static string FindConstantName(int value)
        {
            return
            typeof(VridgeReturnCodes)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => field.FieldType == typeof (int) && Equals(value, field.GetValue(null)))
                .Select(field => field.Name)
                .FirstOrDefault();
        }
    }
}
