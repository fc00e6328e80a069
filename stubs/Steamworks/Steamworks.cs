// Stand-in for the Steam client as Facepunch.Steamworks reaches it (not served on NuGet). No Steam
// client runs on this machine, so Init fails as the real library does when Steam is not running.
using System;
using System.Threading.Tasks;

namespace Steamworks
{
    public struct AppId
    {
        public uint Value;
        public static implicit operator AppId(uint value) => new AppId { Value = value };
        public static implicit operator AppId(int value) => new AppId { Value = (uint)value };
        public override string ToString() => Value.ToString();
    }

    public class AuthTicket { public byte[] Data; }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }

        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            throw new Exception("SteamApi_Init returned false. Steam isn't running, couldn't find Steam, App ID is ureleased, Don't own App ID.");
        }

        public static void Shutdown() => IsValid = false;
    }

    public static class SteamApps
    {
        public static event Action<AppId> OnDlcInstalled;
        public static bool IsDlcInstalled(AppId appid) => false;
    }

    public static class SteamUser
    {
        public static Task<AuthTicket> GetAuthTicketForWebApiAsync(string identity, double timeout = 10) => Task.FromResult<AuthTicket>(null);
    }
}
