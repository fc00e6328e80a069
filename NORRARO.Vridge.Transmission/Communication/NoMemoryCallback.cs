using System.Runtime.CompilerServices;

namespace NORRARO.Vridge.Transmission.Communication
{
}
