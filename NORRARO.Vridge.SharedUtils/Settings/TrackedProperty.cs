/*
 * Holds an old and a new value of type T, both read-only from outside.
 */
namespace NORRARO.Vridge.SharedUtils.Settings
{
    public class TrackedProperty<T>
    {
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }
}
