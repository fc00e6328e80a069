using System;
using System.Numerics;
using System.Windows.Media.Media3D;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Client.Remotes;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;

namespace NORRARO.Vridge.Controllers.Model2DOF.API
{
	/// <summary>
	/// Owns the remote connection and both controller states. It converts the model's values into
	/// the API's head and controller calls.
	/// </summary>
	class MainAPIHandler
	{
		private string appName;
		private readonly int controllerIdOffset;
		VridgeRemote VRidgeRemote;
		private ControllerInputState LeftControllerState;
		//Right console controller state to use when simulating input
		private ControllerInputState RightControllerState;

		public MainAPIHandler(string appName, int controllerIdOffset)
		{
			this.appName = appName;
			this.controllerIdOffset = controllerIdOffset;
			// The IDs 0 and 1 are shifted by controllerIdOffset when sent, so several handlers can
			// use distinct device indexes.
			RightControllerState = new ControllerInputState(1);
			LeftControllerState = new ControllerInputState(0);
		}

		public void Reconnect()
		{
			// Any existing connection is disposed before a new one is created, so only one remote
			// is live at a time.
			if (VRidgeRemote != null)
			{
				Disconnect();
			}
			VRidgeRemote = new VridgeRemote("localhost", appName); // Override default host and name.
		}

		public void Disconnect()
		{
			// Requires a prior Reconnect, because VRidgeRemote is null until then.
			VRidgeRemote.Dispose();
			VRidgeRemote = null;
		}

		/// <summary>
		/// Converts all of the inputted parameters to format of VIRDGE API and sends it.
		/// </summary>
		/// <param name="playerPosition">Position of the player in world space in meters.</param>
		/// <param name="controllersTiltAngle">Angle of the controller in degrees.</param>
		/// <param name="shouldersWidth">Width of the shoulders in meters.</param>
		/// <param name="headShouldersDistance">Distance between the head and shoulders.</param>
		/// <param name="armsLength">Length of the arms in meters, based on the position of the controllers.</param>
		/// <param name="isLeftControllerEnabled">Whether Left controller will be turned on or not.</param>
		/// <param name="isRightControllerEnabled">Whether Right controller will be turned on or not</param>
		public void SyncWithSteamVR(Vector3 playerPosition, Model2DOFSettings settings, double controllersTiltAngle, double shouldersWidth, double headShouldersDistance, double armsLength, Boolean isLeftControllerEnabled, Boolean isRightControllerEnabled)
		{
			//Update Head device
			VRidgeRemote.Head?.SetPosition(playerPosition.X, playerPosition.Y, playerPosition.Z);

			//Update Controller Device
			SharpDX.Quaternion rotationAlterer = SharpDX.Quaternion.RotationYawPitchRoll(0.0f, (float)Helpers.ConvertToRadians(controllersTiltAngle), 0.0f);
			System.Numerics.Quaternion ControllerRotation = new System.Numerics.Quaternion(rotationAlterer.X, rotationAlterer.Y, rotationAlterer.Z, rotationAlterer.W);

			if (isRightControllerEnabled)
			{
				VRidgeRemote.Controller?.SetControllerState(
				  RightControllerState.ControllerId + controllerIdOffset, // The controller device index.
				  HeadRelation.SticksToHead, // Here it's relative to head device index 0.
				  HandType.Right, //which hand it will control
				  ControllerRotation, //rotation
				  new Vector3((float)(shouldersWidth / 2), (float)(-headShouldersDistance), (float)(-armsLength)), // Position relative to head.
				  RightControllerState.AnalogX,
				  RightControllerState.AnalogY,
				  RightControllerState.AnalogTrigger,
				  RightControllerState.IsMenuPressed,
				  RightControllerState.IsSystemPressed,
				  RightControllerState.IsTriggerPressed,
				  RightControllerState.IsGripPressed,
				  RightControllerState.IsTouchpadPressed,
				  RightControllerState.IsTouchpadTouched
				  // Auto-adjusts defaults for everything else.
				  );
			}
			if (isLeftControllerEnabled)
			{
				VRidgeRemote.Controller?.SetControllerState(
			  LeftControllerState.ControllerId + controllerIdOffset, // The controller device index.
			  HeadRelation.SticksToHead, // Here it's relative to head device index 0.
			  HandType.Left, //which hand it will control
			  ControllerRotation, //rotation
				new Vector3((float)(-(shouldersWidth / 2)), (float)(-headShouldersDistance), (float)(-armsLength)), // Position relative to head.
			  LeftControllerState.AnalogX, LeftControllerState.AnalogY,
				  LeftControllerState.AnalogTrigger,
				  LeftControllerState.IsMenuPressed,
				  LeftControllerState.IsSystemPressed,
				  LeftControllerState.IsTriggerPressed,
				  LeftControllerState.IsGripPressed,
				  LeftControllerState.IsTouchpadPressed,
				  LeftControllerState.IsTouchpadTouched
			  // Auto-adjusts defaults for everything else.
			  );
			}
			//Reset all inputs after being sent
			LeftControllerState.ResetInputState();
			RightControllerState.ResetInputState();

		}

		
		/// <summary>
		/// Fetches head device position and rotation. Then does math on it.
		/// </summary>
		/// <param name="yawRotationRadians">Radians to rotate the head vector by. Useful if you need a vector pointing to side of the player head.</param>
		/// <returns>Normalized head vector with no vertical difference. Vector always points in direction of the horizon.</returns>
		public Vector3D GetHeadForwardVector(float yawRotationRadians)
		{
			//Pose of the head from VIRDGE
			float[] headPose = VRidgeRemote.Head?.GetCurrentPose();
			Matrix4x4 deviceToAbsoluteTrackingMatrix;
			if (headPose != null)
			{
				deviceToAbsoluteTrackingMatrix =
				new Matrix4x4(headPose[0], headPose[1], headPose[2], headPose[3],
							  headPose[4], headPose[5], headPose[6], headPose[7],
							  headPose[8], headPose[9], headPose[10], headPose[11],
							  headPose[12], headPose[13], headPose[14], headPose[15]);
			}
			else
			{
				// With no pose, an all-zero matrix is used. w then becomes 0.5, and x, y and z
				// become 0, which is the identity rotation.
				deviceToAbsoluteTrackingMatrix = default(Matrix4x4);
			}

			//Calculates conversion from Matrix4x4 to Quaternion.
			//Unused variables are X, Y and Z translations.
			float w = (float)(Math.Sqrt(1.0f + deviceToAbsoluteTrackingMatrix.M11 + deviceToAbsoluteTrackingMatrix.M22 + deviceToAbsoluteTrackingMatrix.M33) / 2.0);
			float x = (deviceToAbsoluteTrackingMatrix.M32 - deviceToAbsoluteTrackingMatrix.M23) / (w * 4.0f);
			float y = (deviceToAbsoluteTrackingMatrix.M13 - deviceToAbsoluteTrackingMatrix.M31) / (w * 4.0f);
			float z = (deviceToAbsoluteTrackingMatrix.M21 - deviceToAbsoluteTrackingMatrix.M12) / (w * 4.0f);
			//Near a half turn w nears zero, so the rotation is then taken from the largest diagonal term.
			if (deviceToAbsoluteTrackingMatrix.M11 + deviceToAbsoluteTrackingMatrix.M22 + deviceToAbsoluteTrackingMatrix.M33 < 0)
			{
				System.Numerics.Quaternion rotation = System.Numerics.Quaternion.CreateFromRotationMatrix(Matrix4x4.Transpose(deviceToAbsoluteTrackingMatrix));
				(x, y, z, w) = (rotation.X, rotation.Y, rotation.Z, rotation.W);
			}

			//Flattening the head rotation to the horizon. Roll and pitch discarded and yaw retained
			//Pointed angle to the specific direction.
			SharpDX.Quaternion windowsHeadRotation = SharpDX.Quaternion.RotationYawPitchRoll(VridgeMath.ToEuler(new SharpDX.Quaternion(x, y, z, w)).Item1 + yawRotationRadians, 0, 0);
			windowsHeadRotation.Normalize();
			//Get the point the head is pointing to // (0,0,-1) is the vector that means nothing is rotated and head points straight (which is stored in the model)
			SharpDX.Vector3 headForwardVector = Helpers.QuatMulVector(windowsHeadRotation, new SharpDX.Vector3(0.0f, 0.0f, -1.0f));
			//Return as vector
			return new Vector3D(headForwardVector.X, headForwardVector.Y, headForwardVector.Z);
		}


		public void LeftControllerTriggerPress(Boolean isTouchingMode, float triggerValue)
		{
			//Trigger is kinda special cuz it has 2 modes - press to end and touching mode (basically check if player is touching the trigger and then check if the player is pressing on it)
			LeftControllerState.IsTriggerTouched = true;
			if (!isTouchingMode)
			{
				LeftControllerState.IsTriggerPressed = true;
			}
			LeftControllerState.AnalogTrigger = triggerValue;
		}
		public void RightControllerTriggerPress(Boolean isTouchingMode, float triggerValue)
		{
			//Trigger is kinda special cuz it has 2 modes - press to end and touching mode (basically check if player is touching the trigger and then check if the player is pressing on it)
			RightControllerState.IsTriggerTouched = true;
			if (!isTouchingMode)
			{
				RightControllerState.IsTriggerPressed = true;
			}
			RightControllerState.AnalogTrigger = triggerValue;
		}
		public void LeftControllerMenuPress()
		{
			LeftControllerState.IsMenuPressed = true;
		}
		public void RightControllerMenuPress()
		{
			RightControllerState.IsMenuPressed = true;
		}
		public void LeftControllerGripPress()
		{
			LeftControllerState.IsGripPressed = true;
		}
		public void RightControllerGripPress()
		{
			RightControllerState.IsGripPressed = true;
		}
		public void LeftControllerSystemPress()
		{
			LeftControllerState.IsSystemPressed = true;
		}
		public void RightControllerSystemPress()
		{
			RightControllerState.IsSystemPressed = true;
		}
		public void LeftControllerTouchpadPress(Boolean isTouchingMode, float x, float y)
		{
			LeftControllerState.IsTouchpadTouched = true;
			if (!isTouchingMode)
			{
				LeftControllerState.IsTouchpadPressed = true;
			}
			// The touchpad position overwrites the analog stick values. It persists after reset
			// because ResetInputState does not clear it.
			LeftControllerState.AnalogX = x;
			LeftControllerState.AnalogY = y;

		}
		public void RightControllerTouchpadPress(Boolean isTouchingMode, float x, float y)
		{
			RightControllerState.IsTouchpadTouched = true;
			if (!isTouchingMode)
			{
				RightControllerState.IsTouchpadPressed = true;
			}
			RightControllerState.AnalogX = x;
			RightControllerState.AnalogY = y;
		}
	}
}
