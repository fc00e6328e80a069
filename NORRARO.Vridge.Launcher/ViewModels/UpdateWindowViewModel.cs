/*
 * Runs the update window: constructing the view-model starts preparing updates through the
 * NAppUpdate update manager singleton and copies its progress into Progress. When preparation
 * completes, the updates are applied. Failures in either step are logged and shown as a localized
 * update error toast.
 */
using System;
using NAppUpdate.Framework;
using GalaSoft.MvvmLight;
using NAppUpdate.Framework.Common;
using NORRARO.Vridge.Launcher.Utilities;
using static NORRARO.Vridge.Launcher.Global.Toastr;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public class UpdateWindowViewModel : ViewModelBase
    {
        private double progress;
        

        public UpdateWindowViewModel()
        {
            StartUpdate();
        }

        public double Progress
        {
            get => progress;
            set
            {
                progress = value;
                RaisePropertyChanged(() => Progress);
            }
        }

        public async void DisplayUpdateError(string message)
        {
            ShowUpdateMessage(message, Global.MessageType.ERROR);
        }

        private void StartUpdate()
        {
            var mgr = UpdateManager.Instance;
            // Each progress report overwrites Progress with the reported percentage, which raises
            // a change notification.
            mgr.ReportProgress += (status) => Progress = status.Percentage;
            mgr.BeginPrepareUpdates(OnUpdateReady, null);
        }

        private void OnUpdateReady(IAsyncResult ar)
        {
            if (!ar.IsCompleted) return;
            var mgr = UpdateManager.Instance;
            try
            {
                mgr.EndPrepareUpdates(ar);
            }
            catch (UpdateProcessFailedException e)
            {
                Logger.Error("Error during preparing updates"+e);
                DisplayUpdateError("ErrorUpdateCouldNotFinish".Localized());
            }

            // Applying still runs after preparation throws, because the first catch does not
            // return.
            try
            {
                // The argument is true only when the update helper reports no custom update
                // source.
                mgr.ApplyUpdates(!UpdateHelper.Instance.HasCustomUpdateSource);
            }
            catch (UpdateProcessFailedException e)
            {
                Logger.Error("Update could not be applied "+e);
                DisplayUpdateError("ErrorUpdateCouldNotFinish".Localized());
            }
            
        }
    }
}
