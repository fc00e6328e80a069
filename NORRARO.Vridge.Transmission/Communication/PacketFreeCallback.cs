namespace NORRARO.Vridge.Transmission.Communication
{
}
