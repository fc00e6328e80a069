using System;

namespace NORRARO.Vridge.SharedUtils
{
  /// <summary>
  /// This is similar to Python's UserError: you are safe to print this error to the user without any additional modification
  /// </summary>
  public class HumanReadableException : Exception
  {
    /// <summary>
    /// The message must be fit to show to users unchanged, since ToString returns it alone.
    /// </summary>
    public HumanReadableException(string message) : base(message)
    {
      
    }

    public override string ToString() => Message;
  }
}
