/*
 * Simulates a player body for controllers that only report head orientation. Input methods such as
 * Move, Jump, Crouch and the Increase/Decrease pairs only record requests for the current frame.
 * Update then reads the head yaw through MainAPIHandler, moves the player using deltaTime in
 * milliseconds, applies and clamps the body-dimension changes, sends the pose and button state
 * through SyncWithSteamVR, and clears the per-frame requests. Every tunable value is read through
 * GetCurrentSettings. Reconnect must run before Update, because Update's calls go through the
 * remote it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Media.Media3D;
using NORRARO.Vridge.Controllers.Model2DOF.API;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using static NORRARO.Vridge.Controllers.Model2DOF.API.MainAPIHandler;
using static NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations.Model2DOFSettings;
using static NORRARO.Vridge.SharedUtils.Settings.VridgeSettings;

namespace NORRARO.Vridge.Controllers.Model2DOF
{
	public class PlayerModel
	{
		private MainAPIHandler apiHandler;
		public Vector3D PlayerPosition;
		/// <summary>
		/// Velocity summed from this frame's Move and Strafe calls; Update scales it by
		/// deltaTime/1000 and then zeroes it.
		/// </summary>
		private Vector3D PlayerMovement;
		/// <summary>
		/// Vertical velocity set by Jump and reduced by Gravity in every HandleJumping step.
		/// </summary>
		private Vector3D JumpVelocity;
		/// <summary>
		/// Only Y is used, and it stays between -CrouchDistance and 0.
		/// </summary>
		private Vector3D CrouchVector;
		private Vector3D PlayerForward;
		/// <summary>
		/// Head forward vector turned by -1.5708 rad, about a quarter turn. StrafeLeft subtracts it
		/// and StrafeRight adds it.
		/// </summary>
		private Vector3D PlayerLeft;
		private bool isJumping = false;
		private bool isCrouching = false;
		/// <summary>
		/// These rates are summed by the Increase/Decrease methods during a frame, applied once in
		/// Update, and then reset to zero.
		/// </summary>
		private double armsExtension = 0.0;
		private double handTiltChangeSpeed = 0.0;
		private double headShoulderDistanceChangeSpeed = 0.0;
		private double shouldersWidthChangeSpeed = 0.0;
		/// <summary>
		/// Length of the arm in meters.
		/// The controllers are placed at the negative of this value on the Z axis.
		/// </summary>
		private double ArmsLength = 0.5;
		/// <summary>
		/// Tilt of the hands in degrees.
		/// </summary>
		private double HandsTilt = 0.0;
		/// <summary>
		/// Width of the shoulders in meters. The right controller has the X position of half of this value, while the left controller has the negative of it.
		/// </summary>
		private double ShouldersWidth = 0.5;
		/// <summary>
		/// Distance between the head and the shoulders in meters.
		/// Can be positive or negative, as the head can be above or below the shoulder line.
		/// The controllers are placed at the negative of this value on the Y axis.
		/// </summary>
		private double HeadShoulderDistance = 0.2;

		/// <summary>
		/// Every SpecialActionType value in declared order, which the Previous/Next methods cycle
		/// through.
		/// </summary>
		private List<SpecialActionType> SpecialActionValues = new List<SpecialActionType>();
		/// <summary>
		/// The value is stored in the active settings object, so it follows whichever settings
		/// GetCurrentSettings returns.
		/// </summary>
		public SpecialActionType CurrentSpecialAction
		{
			get => GetCurrentSettings.ChosenSpecialActionType;
			private set
			{
				if (GetCurrentSettings.ChosenSpecialActionType == value) return;
				GetCurrentSettings.ChosenSpecialActionType = value;
			}
		}

		/// <summary>
		/// Picks the Model2DOFSettings by the client app name. Unknown names, or a missing settings
		/// section, fall back to Model2DOFSettings.Default.
		/// </summary>
		public Model2DOFSettings GetCurrentSettings
		{
			get
			{
				if (apiClientAppName == "Keyboard Controller")
				{
					if (Current == null || Current.MouseKeyboardControllerSettings == null)
					{
						return Model2DOFSettings.Default;
					}
					return Current.MouseKeyboardControllerSettings.Model2DOFSettings;
				}
				else if (apiClientAppName == "Xbox Controller")
				{
					if (Current == null || Current.GamepadControllerSettings == null)
					{
						return Model2DOFSettings.Default;
					}
					return Current.GamepadControllerSettings.Model2DOFSettings;
				}
				else
				{
					return Model2DOFSettings.Default;
				}
			}
		}

		/// <summary>
		/// Position in SpecialActionValues. It is -1 if the stored action is not in the list; Next
		/// then moves to 0 and Previous wraps to the last entry.
		/// </summary>
		private int selectedIndex;
		private string apiClientAppName;

		public PlayerModel(string apiClientAppName, int controllerIdOffset)
		{
			this.apiClientAppName = apiClientAppName;

			ShouldersWidth = 0.5;
			ArmsLength = 0.5;
			HeadShoulderDistance = 0.2;
			HandsTilt = 0.0;

			foreach (SpecialActionType actionType in Enum.GetValues(typeof(SpecialActionType)))
			{
				SpecialActionValues.Add(actionType);
			}
			selectedIndex = SpecialActionValues.IndexOf(CurrentSpecialAction);

			apiHandler = new MainAPIHandler(apiClientAppName, controllerIdOffset);
			CrouchVector = new Vector3D(0, 0, 0); //Starting point for crouching

		}

		public void Reconnect()
		{
			apiHandler.Reconnect();
		}
		public void Disconnect()
		{
			// Resets the position so a later reconnect starts at the origin.
			PlayerPosition = new Vector3D(0, 0, 0);
			apiHandler.Disconnect();
		}

		/// <summary>
		/// Main algorithm handler
		/// </summary>
		public void Update(long deltaTime)
		{
			//This will be used for movement regardless if the Movement Handler is enabled or not. Just so player does not face in the direction of the sky/ground if he looks directly down the controls or something.
			PlayerForward = apiHandler.GetHeadForwardVector(0);
			PlayerLeft = apiHandler.GetHeadForwardVector(-1.5708f);

			if (GetCurrentSettings.IsMovementEnabled)
			{
				// The cap comes before integrating. For example, with MovementSpeed 2, full
				// forward plus full strafe has length 2.83 and is cut to 2; over 16 ms that moves
				// 0.032 m.
				NormalizePlayerMovement();
				PlayerPosition += PlayerMovement * (deltaTime / 1000.0);
				// Jumping must run before crouching, because HandleCrouching overwrites Y whenever
				// no jump is active.
				HandleJumping(deltaTime);
				HandleCrouching(deltaTime);
			}
			else
			{
				// With movement disabled, the body stays at the origin, but arms, tilt and
				// shoulders still update.
				PlayerPosition = new Vector3D(0, 0, 0);
			}

			HandleArmsExtending(deltaTime);
			HandleHandTilt(deltaTime);
			HandleHeadShoulderDistance(deltaTime);
			HandleShoulderWidthChange(deltaTime);

			apiHandler.SyncWithSteamVR(new Vector3((float)PlayerPosition.X, (float)PlayerPosition.Y, (float)PlayerPosition.Z),
			 GetCurrentSettings,
			HandsTilt, ShouldersWidth, HeadShoulderDistance, ArmsLength,
			GetCurrentSettings.IsLeftControllerEnabled, GetCurrentSettings.IsRightControllerEnabled);
			// Movement does not carry over, so input code must call Move or Strafe on every frame
			// it wants motion.
			PlayerMovement = new Vector3D(0, 0, 0);
		}

		public void SelectActionType(SpecialActionType chosenActionType)
		{
			CurrentSpecialAction = chosenActionType;
			selectedIndex = SpecialActionValues.IndexOf(chosenActionType);
		}

		public void SelectPreviousSpecialAction()
		{
			// Wraps from the first action to the last.
			selectedIndex--;
			if (selectedIndex < 0)
			{
				selectedIndex = SpecialActionValues.Count() - 1;
			}

			CurrentSpecialAction = SpecialActionValues[selectedIndex];
		}
		public void SelectNextSpecialAction()
		{
			selectedIndex++;
			if (selectedIndex >= SpecialActionValues.Count())
			{
				selectedIndex = 0;
			}

			CurrentSpecialAction = SpecialActionValues[selectedIndex];
		}


		private void HandleJumping(long deltaTime)
		{
			// Explicit Euler step: position uses the old velocity, then gravity changes the
			// velocity.
			PlayerPosition += JumpVelocity * (deltaTime / 1000.0);
			JumpVelocity += new Vector3D(0, -GetCurrentSettings.Gravity, 0) * (deltaTime / 1000.0);

			// Falling below the floor counts as landing, which ends the jump and allows the next
			// Jump.
			if (PlayerPosition.Y < 0)
			{
				PlayerPosition = new Vector3D(PlayerPosition.X, 0, PlayerPosition.Z);
				isJumping = false;
			}
		}

		private void HandleCrouching(long deltaTime)
		{
			double crouchVectorChange;
			// A crouch time of zero means the whole crouch distance is covered in a single frame.
			if (GetCurrentSettings.CrouchingTimeMiliseconds == 0)
			{
				crouchVectorChange = GetCurrentSettings.CrouchDistance;
			}
			else
			{
				//value that would make the player get to the destination at the specified time
				crouchVectorChange = GetCurrentSettings.CrouchDistance * (1000 / GetCurrentSettings.CrouchingTimeMiliseconds);
				//value normalized to the deltaTime so if large or small jerks in delta time happen, it wont matter
				crouchVectorChange = crouchVectorChange * (deltaTime / 1000.0);
			}

			//If player is crouching, then lower the crouch vector and the player position with it
			if (isCrouching && !isJumping)
			{
				// Lowers the crouch offset, clamped at -CrouchDistance, and takes Y from it.
				CrouchVector += new Vector3D(0, -crouchVectorChange, 0);
				if (CrouchVector.Y < -GetCurrentSettings.CrouchDistance)
				{
					CrouchVector = new Vector3D(0, -GetCurrentSettings.CrouchDistance, 0);
				}
				PlayerPosition = new Vector3D(PlayerPosition.X, CrouchVector.Y, PlayerPosition.Z);
				// The flag is cleared on every frame, so the player stays down only while Crouch
				// is called each frame; otherwise the next Update starts rising.
				isCrouching = false;
			}
			//If player is standing and not jumping, then raise the crouch vector back towards zero
			else if (!isCrouching && !isJumping)
			{
				// Raises the offset back toward 0 at the same rate, clamped so it never goes above
				// the floor.
				CrouchVector += new Vector3D(0, crouchVectorChange, 0);
				if (CrouchVector.Y > 0)
				{
					CrouchVector = new Vector3D(0, 0, 0);
				}
				PlayerPosition = new Vector3D(PlayerPosition.X, CrouchVector.Y, PlayerPosition.Z);
				isCrouching = false;
			}
		}

		#region Head and arms settings change handlers
		/// <summary>
		/// Keeps ArmsLength between MinArmsLength and MaxArmsLength after applying this frame's
		/// rate.
		/// </summary>
		private void HandleArmsExtending(long deltaTime)
		{
			ArmsLength += armsExtension * (deltaTime / 1000.0);
			if (ArmsLength > GetCurrentSettings.MaxArmsLength)
			{
				ArmsLength = GetCurrentSettings.MaxArmsLength;
			}
			if (ArmsLength < GetCurrentSettings.MinArmsLength)
			{
				ArmsLength = GetCurrentSettings.MinArmsLength;
			}
			armsExtension = 0.0;
		}
		/// <summary>
		/// Clamps the tilt to the range -180 to 180 degrees.
		/// </summary>
		private void HandleHandTilt(long deltaTime)
		{
			HandsTilt += handTiltChangeSpeed * (deltaTime / 1000.0);
			if (HandsTilt > 180.0)
			{
				HandsTilt = 180.0;
			}	
			if (HandsTilt < -180.0)
			{
				HandsTilt = -180.0;
			}
			handTiltChangeSpeed = 0.0;
		}
		private void HandleShoulderWidthChange(long deltaTime)
		{
			ShouldersWidth +=shouldersWidthChangeSpeed * (deltaTime / 1000.0);
			if (ShouldersWidth > GetCurrentSettings.MaxShouldersWidth)
			{
				ShouldersWidth = GetCurrentSettings.MaxShouldersWidth;
			}
			if (ShouldersWidth < GetCurrentSettings.MinShouldersWidth)
			{
				ShouldersWidth = GetCurrentSettings.MinShouldersWidth;
			}
			shouldersWidthChangeSpeed = 0.0;
		}
		private void HandleHeadShoulderDistance(long deltaTime)
		{
			HeadShoulderDistance += headShoulderDistanceChangeSpeed * (deltaTime / 1000.0);
			if (HeadShoulderDistance > GetCurrentSettings.MaxHeadShoulderDistance)
			{
				HeadShoulderDistance = GetCurrentSettings.MaxHeadShoulderDistance;
			}
			// The lower bound is the negative of MinHeadShoulderDistance. For example, a setting
			// of 0.3 allows values down to -0.3.
			if (HeadShoulderDistance < -GetCurrentSettings.MinHeadShoulderDistance)
			{
				HeadShoulderDistance = -GetCurrentSettings.MinHeadShoulderDistance;
			}
			headShoulderDistanceChangeSpeed = 0.0;
		}
		#endregion

		/// <summary>
		/// A jump can only start when the player is grounded and no crouch was requested this
		/// frame.
		/// </summary>
		public void Jump()
		{
			if (!isJumping && !isCrouching)
			{
				JumpVelocity = new Vector3D(0, GetCurrentSettings.JumpVelocity, 0);
				isJumping = true;
			}
		}
		public void Crouch()
		{
			// Crouch requests during a jump are dropped rather than queued.
			if (!isJumping) //can't crouch when jumping
			{
				isCrouching = true;
			}
		}
		public void IncreaseArmsLength()
		{
			// Calls within one frame add up, and an Increase paired with a Decrease cancels out.
			armsExtension += GetCurrentSettings.ArmsExtensionSpeed;
		}
		public void DecreaseArmsLength()
		{
			armsExtension -= GetCurrentSettings.ArmsExtensionSpeed;
		}
		public void IncreaseHandTilt()
		{
			handTiltChangeSpeed += GetCurrentSettings.ControllersTiltingSpeed;
		}
		public void DecreaseHandTilt()
		{
			handTiltChangeSpeed -= GetCurrentSettings.ControllersTiltingSpeed;
		}
		public void IncreaseHeadShouldersDistance()
		{
			headShoulderDistanceChangeSpeed += GetCurrentSettings.HeadShoulderDistanceChangeSpeed;
		}
		public void DecreaseHeadShouldersDistance()
		{
			headShoulderDistanceChangeSpeed -= GetCurrentSettings.HeadShoulderDistanceChangeSpeed;
		}
		public void IncreaseShouldersWidth()
		{
			shouldersWidthChangeSpeed += GetCurrentSettings.ShouldersWidthChangeSpeed;
		}
		public void DecreaseShouldersWidth()
		{
			shouldersWidthChangeSpeed -= GetCurrentSettings.ShouldersWidthChangeSpeed;
		}
		public void MoveForward(double speedPercentage)
		{
			// speedPercentage scales MovementSpeed. The combined vector is later capped by
			// NormalizePlayerMovement.
			PlayerMovement += PlayerForward * (GetCurrentSettings.MovementSpeed * speedPercentage);
		}
		public void MoveBackward(double speedPercentage)
		{
			PlayerMovement -= PlayerForward * (GetCurrentSettings.MovementSpeed * speedPercentage);
		}
		public void StrafeLeft(double speedPercentage)
		{
			PlayerMovement -= PlayerLeft * (GetCurrentSettings.MovementSpeed * speedPercentage);
		}
		public void StrafeRight(double speedPercentage)
		{
			PlayerMovement += PlayerLeft * (GetCurrentSettings.MovementSpeed * speedPercentage);
		}
		public void NormalizePlayerMovement()
		{
			// Only vectors longer than MovementSpeed are rescaled, so partial stick input keeps
			// its smaller speed.
			if (PlayerMovement.Length > GetCurrentSettings.MovementSpeed)
			{
				PlayerMovement.Normalize();
				PlayerMovement *= GetCurrentSettings.MovementSpeed;
			}
		}

		//----
		public void LeftControllerTriggerPress(Boolean isTouchModeEnabled, float triggerValue)
		{
			// The press is stored in the handler's state, sent on the next Update, and then reset
			// there.
			apiHandler.LeftControllerTriggerPress(isTouchModeEnabled, triggerValue);
		}
		public void RightControllerTriggerPress(Boolean isTouchModeEnabled, float triggerValue)
		{
			apiHandler.RightControllerTriggerPress(isTouchModeEnabled, triggerValue);
		}
		public void LeftControllerMenuPress()
		{
			apiHandler.LeftControllerMenuPress();
		}
		public void RightControllerMenuPress()
		{
			apiHandler.RightControllerMenuPress();
		}
		public void LeftControllerSystemPress()
		{
			apiHandler.LeftControllerSystemPress();
		}
		public void RightControllerSystemPress()
		{
			apiHandler.RightControllerSystemPress();
		}
		public void LeftControllerGripPress()
		{
			apiHandler.LeftControllerGripPress();
		}
		public void RightControllerGripPress()
		{
			apiHandler.RightControllerGripPress();
		}
		public void LeftControllerTouchpadPress(Boolean isTouchModeEnabled, float x, float y)
		{
			apiHandler.LeftControllerTouchpadPress(isTouchModeEnabled, x, y);

		}
		public void RightControllerTouchpadPress(Boolean isTouchModeEnabled, float x, float y)
		{
			apiHandler.RightControllerTouchpadPress(isTouchModeEnabled, x, y);
		}
	}
}
