using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Model;
using WPFLocalizeExtension.Engine;
using Task = System.Threading.Tasks.Task;
using static NORRARO.Vridge.Launcher.Global.ApplicationStates;
using static NORRARO.Vridge.Launcher.Global.Toastr;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public class IntegrationViewModel : ViewModelBase
    {
        protected Integration Integration;

        public IntegrationViewModel(Integration integration)
        {
            Integration = integration;

            LaunchInstructionsCommand = new RelayCommand(() =>
            {
                Integration.LaunchInstructions();
            });

            LaunchConfigCommand = new RelayCommand(() =>
            {
                Integration.LaunchConfig();
            });
        }
       
        #region MainProperties
        public bool IsActive {
            get => Integration.IsActive;
            set
            {
                Integration.IsActive = value;
                RaisePropertyChanged(() => IsActive);
            }
        }

        public bool HasConfig
        {
            get => Integration.HasConfig;
            set
            {
                Integration.HasConfig = value;
                RaisePropertyChanged(() => HasConfig);
            }
        }

        public string Name => Integration.Name;

        public string InstructionsLink => Integration.InstructionsLink;

        public RelayCommand LaunchConfigCommand { get; }

        public RelayCommand LaunchInstructionsCommand { get; }
        #endregion

        #region ControlMethods
        public void StartIntegration()
        {
            try
            {
                if(IsActive)
                    Integration.StartIntegration();
            }
            catch (Exception ex)
            {
                Logger.Error($"Can't start integration {Name}: {ex}");
                ShowMessage(Integration.Name +": " +  LocalizeDictionary.Instance.GetLocalizedObject("IntegrationFailed", null,
                    LocalizeDictionary.Instance.Culture).ToString(), MessageType.ERROR);
            }
        }
        public void StopIntegration()
        {
            try
            {
                if (IsActive)
                    Integration.StopIntegration();
            }
            catch (Exception ex)
            {
                Logger.Error($"Can't stop integration {Name}: {ex}");
            }

        }
        #endregion
    }
}
