/*
 * Plain carrier for a setting's name and its old and new values.
 */
namespace NORRARO.Vridge.SharedUtils.Settings.Helpers
{
    public class SettingChangedEventArgs
    {
        public string PropName;
        public object OldValue;
        public object NewValue;
    }
}
