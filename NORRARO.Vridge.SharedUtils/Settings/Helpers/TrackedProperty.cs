/*
 * Holds an old and a new value whose setters are private.
 */
namespace NORRARO.Vridge.SharedUtils.Settings.Helpers
{
    public class TrackedProperty<T>
    {
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }
}
