/*
 * The main screen's two phone popups: the question whether to connect to a phone the server found,
 * and the entry of a phone's IP by hand. Each Open call shows its popup and returns a task that
 * ends with the user's answer; ForceClosePopups closes both, answering as if the user declined.
 */
using System.Net;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    /// <summary>
    /// The view binds to the Is*Open flags. Each one comes only from whether a pending answer
    /// exists, so showing and closing a popup is nothing more than setting or clearing that answer.
    /// </summary>
    public class PhonePopupViewModel : ViewModelBase
    {
        /// <summary>
        /// Non-null only while the phone popup is open. The result is true for accept, false for
        /// decline and null when the popup is force-closed.
        /// </summary>
        private TaskCompletionSource<bool?> phoneAnswer;
        /// <summary>
        /// Non-null only while the manual-IP popup is open. The result is the phone that was
        /// entered, or null for cancel or a forced close.
        /// </summary>
        private TaskCompletionSource<PhoneDefinition> manualIPAnswer;
        private string manualIP;

        public PhonePopupViewModel()
        {
            AcceptPhoneCommand = new RelayCommand(() => AnswerPhone(true));
            DeclinePhoneCommand = new RelayCommand(() => AnswerPhone(false));
            // Connect is enabled only while ManualIP parses as an IP address.
            ConnectManualIPCommand = new RelayCommand(ConnectManualIP, () => IPAddress.TryParse(ManualIP, out _));
            CancelManualIPCommand = new RelayCommand(() => AnswerManualIP(null));
        }

        public RelayCommand AcceptPhoneCommand { get; }
        public RelayCommand DeclinePhoneCommand { get; }
        public RelayCommand ConnectManualIPCommand { get; }
        public RelayCommand CancelManualIPCommand { get; }

        /// <summary>The phone the accept popup asks about.</summary>
        public PhoneDefinition Phone { get; private set; }

        public string ManualIP
        {
            get => manualIP;
            set
            {
                manualIP = value;
                RaisePropertyChanged(() => ManualIP);
                // Runs the parse check again, so the connect button follows each edit of the text.
                ConnectManualIPCommand.RaiseCanExecuteChanged();
            }
        }

        public bool IsPhonePopupOpen => phoneAnswer != null;
        public bool IsManualIPPopupOpen => manualIPAnswer != null;
        public bool IsOpen => IsPhonePopupOpen || IsManualIPPopupOpen;

        public Task<bool?> OpenPhonePopup(PhoneDefinition phone)
        {
            Phone = phone;
            phoneAnswer = new TaskCompletionSource<bool?>();
            RaisePropertyChanged(() => Phone);
            RaisePopupsChanged();
            return phoneAnswer.Task;
        }

        public Task<PhoneDefinition> OpenManualIPPopup()
        {
            // Fills the field with the IP from the stream settings, which is null when no phone is
            // chosen.
            ManualIP = VridgeSettings.Current.MobileDeviceIp;
            manualIPAnswer = new TaskCompletionSource<PhoneDefinition>();
            RaisePopupsChanged();
            return manualIPAnswer.Task;
        }

        public void ForceClosePopups()
        {
            // An answer for a popup that is not open does nothing, so calling this with either,
            // both or neither popup open is fine.
            AnswerPhone(null);
            AnswerManualIP(null);
        }

        private void ConnectManualIP()
        {
            // The address is stored in the form IPAddress gives it back, not as typed. The
            // connection type comes from the current stream settings.
            AnswerManualIP(new PhoneDefinition
            {
                Ip = IPAddress.Parse(ManualIP).ToString(),
                DisplayName = StaticValues.ManualConnectionDeviceName,
                ConnectionType = VridgeSettings.Current.ConnectionType,
                ProtocolVersion = Endpoints.VridgeDiscoveryBroadcastVersion
            });
        }

        private void AnswerPhone(bool? answer)
        {
            // The field is cleared and the flags are raised before SetResult. SetResult can run
            // the awaiting code at once, and if that code opens the popup again, clearing
            // afterwards would erase the new request.
            var answered = phoneAnswer;
            phoneAnswer = null;
            RaisePopupsChanged();
            answered?.SetResult(answer);
        }

        private void AnswerManualIP(PhoneDefinition phone)
        {
            // Same order as in AnswerPhone, for the same reason.
            var answered = manualIPAnswer;
            manualIPAnswer = null;
            RaisePopupsChanged();
            answered?.SetResult(phone);
        }

        /// <summary>
        /// IsOpen depends on both flags, so all three are raised on every change.
        /// </summary>
        private void RaisePopupsChanged()
        {
            RaisePropertyChanged(() => IsPhonePopupOpen);
            RaisePropertyChanged(() => IsManualIPPopupOpen);
            RaisePropertyChanged(() => IsOpen);
        }
    }
}
