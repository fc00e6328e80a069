/*
 * One entry of the settings' encoder list: the encoder (its name is also its label key) and
 * whether this machine has it.
 */
using NORRARO.Vridge.Launcher.Enums;

namespace NORRARO.Vridge.Launcher.ViewModels.SettingsVM
{
    public class EncoderViewModel
    {
        public EncoderViewModel(EncoderType encoderType, bool isAvailable)
        {
            EncoderType = encoderType;
            IsAvailable = isAvailable;
        }

        public EncoderType EncoderType { get; }
        public bool IsAvailable { get; }
    }
}
