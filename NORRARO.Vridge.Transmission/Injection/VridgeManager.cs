namespace NORRARO.Vridge.Transmission.Injection
{
}
