namespace NORRARO.Vridge.Controllers.Model2DOF
{
	/// <summary>
	/// Per-frame button and analog state for one controller. It is filled by press calls and
	/// cleared after each send.
	/// </summary>
	public class ControllerInputState
	{
		public int ControllerId;

		/// <summary>
		/// The value representing the middle of the analog stick's position.
		/// </summary>
		private const float ANALOG_MIDDLE = 0.01f;
		public float AnalogTrigger = 0.0f;
		/// <summary>
		/// Non-zero resting value used for the stick centre instead of exact 0.
		/// </summary>
		public float AnalogX = ANALOG_MIDDLE;
		public float AnalogY = ANALOG_MIDDLE;
		public bool IsMenuPressed = false;
		public bool IsSystemPressed = false;
		public bool IsTriggerPressed = false;
		public bool IsTriggerTouched = false;
		public bool IsGripPressed = false;
		public bool IsTouchpadTouched = false;
		public bool IsTouchpadPressed = false;
		public ControllerInputState(int controllerId)
		{
			ControllerId = controllerId;
			AnalogX = ANALOG_MIDDLE;
			AnalogY = ANALOG_MIDDLE;
		}

		/// <summary>
		/// Resets all controller input state to false.
		/// </summary>
		public void ResetInputState()
		{
			AnalogTrigger = 0.0f;
			IsMenuPressed = false;
			IsSystemPressed = false;
			IsTriggerPressed = false;
			IsTriggerTouched = false;
			IsGripPressed = false;
			IsTouchpadTouched = false;
			IsTouchpadPressed = false;
		}
	}
}
