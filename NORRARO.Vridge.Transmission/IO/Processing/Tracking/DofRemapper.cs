/*
 * Estimates a position for a controller that reports only orientation, using an arm model anchored
 * at the head. A yaw-only body rotation follows the head's horizontal heading at a rate set by how
 * far the controller turned since the previous call. An elbow-to-wrist offset chain, placed in
 * that body frame and bent by the controller's pitch, gives the final pose. Body rotation, anchor
 * point, previous controller rotation and freeze counter are instance state shared by every call
 * for either hand, so results depend on call order. Remap3To6Dof_GazeModel is a separate path that
 * moves a controller matrix to the head plus its forward direction.
 */
using System;
using SharpDX;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission.IO.Processing.Tracking
{
    public class DofRemapper
    {
        /// <summary>
        /// Range used to scale controller pitch into an elbow bend factor.
        /// </summary>
        const float ELBOW_PITCH_ANGLE_MIN = 0.0f;
        const float ELBOW_PITCH_ANGLE_MAX = 60.0f;

        /// <summary>
        /// Range for how much of the controller's forward turn the wrist takes.
        /// </summary>
        const float ELBOW_TO_XYPLANE_LERP_MIN = 0.45f;
        const float ELBOW_TO_XYPLANE_LERP_MAX = 0.65f;

        /// <summary>
        /// Public offsets added to the elbow after hand mirroring, so they are the same for both
        /// hands.
        /// </summary>
        public float ElbowRaiseYaxis = -0.3f;
        public float ElbowRaiseZaxis = -0.1f;

        /// <summary>
        /// Elbow-to-wrist distance of 0.15 m along -Z, the right-handed forward axis.
        /// </summary>
        Vector3 ELBOWTOWRIST_OFFSET = new Vector3(0.0f, 0.0f, -0.15f);

        private Quaternion bodyRotation = Quaternion.Identity;

        uint framesOfFreeze = 0;
        const float BodyAngleBound = 0.01f;     //Threshold of the head orientation change
        const float BodyAngleLimitation = 0.3f; //Output range: 0 ~ 1

        /// <summary>
        /// Compared against counts of calls, not elapsed time.
        /// </summary>
        const float mFPS = 75.0f; //Number of frames

        readonly ITrackingRouter tracking;
        Quaternion prevLeadingControllerRotation;
        Vector3 controllerAnchor;
        int counter;

        public DofRemapper(ITrackingRouter tracking)
        {
            this.tracking = tracking;
        }

        /// <summary>
        /// Mutates controllerPose in place. The head array is transposed into a Matrix, and the
        /// body rotation must be updated before the arm model reads it.
        /// </summary>
        internal void Remap3To6Dof(IPosePair controllerPose, HandType hand, float[] headPose, bool isSticky)
        {
            Matrix headPoseMatrix = new Matrix(headPose);
            headPoseMatrix.Transpose();

            UpdateBodyRotation(headPoseMatrix, controllerPose.Orientation.Value, isSticky);

            var armPose = RemapController(controllerPose.Orientation.Value, hand);

            controllerPose.Orientation = Quaternion.RotationMatrix(armPose);
            controllerPose.Position = armPose.TranslationVector;
        }

        void UpdateBodyRotation(Matrix headPoseMatrix, Quaternion controllerOrientation, bool isSticky)
        {
            Quaternion headRot;
            Quaternion.RotationMatrix(ref headPoseMatrix, out headRot);
            // Zeroing Y and renormalizing keeps only the head's horizontal heading, so body
            // rotation is yaw only.
            var headForward = Math3D.QuatMulVector(headRot, Vector3.ForwardRH);
            headForward.Y = 0;
            headForward.Normalize();

            // The filter reads prevLeadingControllerRotation before it is overwritten, comparing
            // this call with the last.
            var followFactor = BodyRotationFilter2(controllerOrientation, headPoseMatrix.TranslationVector, isSticky);
            prevLeadingControllerRotation = controllerOrientation;

            var newRotation = Math3D.FromDirectionalVectors(Vector3.ForwardRH, headForward);
            // Sticky calls snap to the head yaw. Otherwise the step is followFactor, divided by 5
            // with SmoothFollow, e.g. 0.5 becomes a 0.1 slerp toward the new heading.
            bodyRotation = isSticky ? newRotation : Quaternion.Slerp(bodyRotation, newRotation, followFactor/(VridgeSettings.Current.DofRemapperSettings.SmoothFollow ? 5 : 1));
        }

        /// <summary>
        /// Sets body rotation straight to the head yaw with no filtering or anchor update.
        /// </summary>
        void UpdateBodyRotation_Simple(Matrix headPoseMatrix, Matrix controllerPoseMatrix)
        {
            Quaternion controllerRot;
            Quaternion.RotationMatrix(ref controllerPoseMatrix, out controllerRot);

            Quaternion headRot;
            Quaternion.RotationMatrix(ref headPoseMatrix, out headRot);
            var headForward = Math3D.QuatMulVector(headRot, Vector3.ForwardRH);
            headForward.Y = 0;
            headForward.Normalize();

            headRot = Math3D.FromDirectionalVectors(Vector3.ForwardRH, headForward);
            bodyRotation = headRot;
        }

        Matrix RemapController(Quaternion controllerLocalRotation, HandType hand)
        {
            // Here come defining Body Orientation, rotation transm
            Vector3 handScalar = new Vector3(hand == HandType.Left ? -1 : 1, 1, 1);

            controllerLocalRotation.Normalize();

            // Controller rotation expressed in the body's yaw frame.
            var controllerBodyRelRot = Quaternion.Invert(bodyRotation) * controllerLocalRotation;
            controllerBodyRelRot.Normalize();

            // The main offset (head to right eblow)
            Vector3 elbowHMD = handScalar * new Vector3(VridgeSettings.Current.DofRemapperSettings.HeadToRightElbow[0], VridgeSettings.Current.DofRemapperSettings.HeadToRightElbow[1], VridgeSettings.Current.DofRemapperSettings.HeadToRightElbow[2]);

            //Customized Elbow Behavior
            //  Input: Elbow's Z axis placement Delta in meter, Vertical placement Delta in meter
            //  Eg: 
            // Make elbow go more up:  ElbowRaiseYaxis = -0.1f    
            // Make elbow placemented farther from the shoulder:  ElbowRaiseZaxis = -0.1f
            
            float elbowYOffset = Math.Max(0, -VridgeSettings.Current.DofRemapperSettings.HeadToRightElbow[1] - 0.15f);  //up/down distance from head - min Distance 0.15
            Vector3 elbowOffset = new Vector3(-0.1f, elbowYOffset, -0.08f);  //their inital value 
  
            elbowOffset = handScalar * elbowOffset + new Vector3( 0f, ElbowRaiseYaxis, ElbowRaiseZaxis);     // offset elbow for custom movement
           
            // Calculate the pitch rotation of the wrist (0 ~ 60 deg)
            var relForward = Math3D.QuatMulVector(controllerBodyRelRot, Vector3.ForwardRH);        
            // Example: an angle of 60 to Up gives (90 - 60) / 60 = 0.5; level gives 0, and
            // pointing down gives a negative value, clamped to 0 next.
            float elbowPitchAngle = (90 - Math3D.VecAngle(relForward, Vector3.Up) - ELBOW_PITCH_ANGLE_MIN) / (ELBOW_PITCH_ANGLE_MAX);

            elbowPitchAngle = Math3D.Clamp(elbowPitchAngle, 0, 1);

            // Add the wrist pitch offsets
            elbowHMD = elbowHMD + elbowOffset * elbowPitchAngle;

            // Transfrom the body rotation from body-centric to world-centric
            elbowHMD = controllerAnchor + Math3D.QuatMulVector(bodyRotation, elbowHMD);


            //wristRot, Z-dragged by viveTms
                var zForward = Math3D.FromDirectionalVectors(Vector3.ForwardRH, relForward);
                // Example: a 90 turn gives zRollAngle 0.5 and lerpFactor 0.45 + 0.5 * 0.2 = 0.55.
                var zRollAngle = Math3D.QuatAngle(zForward, Quaternion.Identity) / 180.0f;
                float lerpFactor = ELBOW_TO_XYPLANE_LERP_MIN + zRollAngle * (ELBOW_TO_XYPLANE_LERP_MAX - ELBOW_TO_XYPLANE_LERP_MIN);
                var wristRotFactor = Quaternion.Lerp(Quaternion.Identity, zForward, lerpFactor);

                //wristRot
                wristRotFactor.Invert();

                //the offset calculation 
                Vector3 offsetElbowWrist = ELBOWTOWRIST_OFFSET * handScalar;
                // The wrist rotation is built in body space and turned into world space by the
                // body rotation.
                var rotWristWorld = bodyRotation * wristRotFactor * zForward; //wristRot to world

                offsetElbowWrist = elbowHMD + Math3D.QuatMulVector(rotWristWorld, offsetElbowWrist);

                //Final De-Modeling Arm calculation 
                return
                    Matrix.RotationQuaternion(bodyRotation * controllerBodyRelRot)
                    * Matrix.Translation(offsetElbowWrist)
                    * Matrix.Translation(Math3D.QuatMulVector(controllerLocalRotation, new Vector3(0.0f, 0.0f, -0.32f)));
        }

        /// <summary>
        /// The follow factor is the absolute change in forward angle against the previous
        /// controller rotation. Example: a change of 0.16 gives (0.16 - 0.01) / 0.3 = 0.5, and 0.31
        /// or more gives 1.
        /// </summary>
        float BodyRotationFilter2(Quaternion curControllerRotation, Vector3 headPosition, bool isSticky)
        {
            float followFactor = 0;
            try
            {

                Quaternion prevControllerRotation = prevLeadingControllerRotation;
                Quaternion curControllerRotate = curControllerRotation;
                Vector3 referencedPoint = Vector3.Zero;
                float prevControllerBodyAngle = 0;

                referencedPoint = Math3D.QuatMulVector(prevControllerRotation, Vector3.ForwardRH);
                prevControllerBodyAngle = Math3D.QuatAngle(Math3D.FromDirectionalVectors(Vector3.ForwardRH, referencedPoint), Quaternion.Identity);

                referencedPoint = Math3D.QuatMulVector(curControllerRotate, Vector3.ForwardRH);
                float curControllerBodyAngle = Math3D.QuatAngle(Math3D.FromDirectionalVectors(Vector3.ForwardRH, referencedPoint), Quaternion.Identity) - prevControllerBodyAngle;
                curControllerBodyAngle = curControllerBodyAngle > 0 ? curControllerBodyAngle : -curControllerBodyAngle;
                                
                followFactor = Math3D.Clamp((curControllerBodyAngle - BodyAngleBound) / BodyAngleLimitation, 0, 1);

                // Each call below full follow adds a frame, and a full-follow call resets the
                // count. After 75 such calls in a row the anchor stops tracking the head and the
                // factor drops to 0.
                framesOfFreeze = followFactor < 1 ? framesOfFreeze + 1 : 0;
                bool freezing = framesOfFreeze < mFPS;
           
                if (isSticky)
                    controllerAnchor = headPosition;
                else if (freezing)
                    controllerAnchor = VridgeSettings.Current.DofRemapperSettings.SmoothFollow ? Vector3.Lerp(controllerAnchor, headPosition, 0.02f) : headPosition;
                else
                    followFactor = 0;

                if (framesOfFreeze > mFPS)
                    followFactor = 0;
            }
            catch (System.NullReferenceException)
            {
            }
            catch (System.IndexOutOfRangeException)
            {
            }
            
            return followFactor;
        }

        /// <summary>
        /// Overwrites the caller's 16-element array. The transposed controller matrix is translated
        /// by the head position and by one head-forward vector, then transposed back.
        /// </summary>
        public void Remap3To6Dof_GazeModel(float[] controllerPoseArray, HandType hand)
        {
            var controllerPose = new Matrix(controllerPoseArray);
            controllerPose.Transpose();

            var headPosAndRot = new Matrix(tracking.Head.LatestOffsetPose);
            headPosAndRot.Transpose();

            var headForward = Math3D.QuatMulVector(Quaternion.RotationMatrix(headPosAndRot),
                Vector3.ForwardRH);

            var controllerTransform = controllerPose;
            controllerTransform *= Matrix.Translation(headPosAndRot.TranslationVector);
            controllerTransform *= Matrix.Translation(headForward);
            controllerTransform.Transpose();

            System.Array.Copy(controllerTransform.ToArray(), controllerPoseArray, 16);
        }
    }
}
