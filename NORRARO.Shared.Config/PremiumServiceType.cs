namespace NORRARO.Shared.Config
{
    public enum PremiumServiceType
    {
        VRidge
    }
}
