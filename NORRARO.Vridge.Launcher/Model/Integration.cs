/*
 * An integration in the older model (NoloIntegration): its name and instructions link, the
 * active flag whose every change is announced through ActiveChanged, its config dialog and its
 * start and stop with the stream.
 */
using System;
using GalaSoft.MvvmLight;
using NORRARO.Vridge.Launcher.Services.Account;

namespace NORRARO.Vridge.Launcher.Model
{
    public abstract class Integration
    {
        private bool isActive;

        public event EventHandler<bool> ActiveChanged;

        public abstract string Name { get; }
        public abstract string InstructionsLink { get; }

        public bool IsActive
        {
            get => isActive;
            set
            {
                isActive = value;
                ActiveChanged?.Invoke(this, value);
            }
        }

        public bool HasConfig { get; set; }

        public void LaunchInstructions()
        {
            AccountService.LaunchBrowser(InstructionsLink);
        }

        public virtual void LaunchConfig()
        {
        }

        public abstract ViewModelBase GetSettingsDataContext(bool asLiveSettingsVM);

        public abstract void StartIntegration();

        public abstract void StopIntegration();
    }
}
