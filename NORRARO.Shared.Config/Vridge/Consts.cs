using System.Security.Cryptography;

namespace NORRARO.Shared.Config.Vridge
{
    public class Consts
    {
        public static readonly byte[] Entropy = new byte[] {0, 0, 0, 0, 0, 0, 0, 0};
    }
}
