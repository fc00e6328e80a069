/*
 * Base for integration settings view models: subclasses supply the name, description and
 * instructions link and implement saving, cancelling, starting, stopping and making a fresh
 * instance, while the base keeps the IsActive flag and opens the instructions link.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NORRARO.Vridge.Launcher.Services.Account;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations
{
    public abstract class IntegrationConfigViewModel : ViewModelBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string InstructionsLink { get; set; }

        public RelayCommand LaunchInstructionsCommand { get; }

        private bool isActive;

        public bool IsActive
        {
            get => isActive;
            set
            {
                // Every set, even to the same value, fires ActiveChanged with the new value before
                // the property-change notification.
                isActive = value;
                ActiveChanged?.Invoke(this, isActive);
                RaisePropertyChanged(() => IsActive);
            }
        }

        /// <summary>
        /// This is a public delegate field rather than an event, so assigning it with = drops any
        /// handlers a subclass added with +=.
        /// </summary>
        public EventHandler<bool> ActiveChanged;

        public IntegrationConfigViewModel()
        {
            LaunchInstructionsCommand = new RelayCommand(LaunchInstructions);
        }

        public void LaunchInstructions()
        {
            AccountService.LaunchBrowser(InstructionsLink, false);
        }

        public abstract void SaveSettings();

        public abstract void CancelSettings();

        public abstract void StartIntegration();

        public abstract void StopIntegration();

        public abstract IntegrationConfigViewModel GetNewViewModel();
    }
}
