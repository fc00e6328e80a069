namespace NORRARO.Vridge.Transmission.Model.External
{
    /// <summary>
    /// Marks the encoders whose code an obfuscator must leave as written (native and COM calls,
    /// callbacks on their own threads). It has no members.
    /// </summary>
    internal interface IDoNotReflow
    {
    }
}
