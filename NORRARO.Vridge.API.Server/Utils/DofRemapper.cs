/*
 * Turns a controller pose that carries only rotation into a full pose by hanging the controller on
 * a simulated arm relative to the headset. Remap3To6Dof reads the latest head pose and lets the
 * leading controller update a shared body rotation and anchor point. It then builds elbow and
 * wrist positions from the controller's rotation relative to that body and writes the result back
 * into the caller's array. The body follows the head's horizontal heading only in proportion to
 * how much the leading controller turned since the last frame. A gaze variant instead places the
 * controller relative to the head directly. The static helpers do the quaternion and angle math in
 * degrees.
 */
using System;
using SharpDX;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Server.VridgeInterop;
using NORRARO.Vridge.API.Server.Services;
using NORRARO.Vridge.API.Server.Services.Base;
using NORRARO.Vridge.API.Server.Services.Interfaces;
using NORRARO.Vridge.API.Server.Services.v3;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;

namespace NORRARO.Vridge.API.Server.Utils
{
    public class DofRemapper
    {
        /// <summary>
        /// Heading of the simulated torso, built from the head's forward vector flattened onto the
        /// horizontal plane. It is shared by both hands and changed only through the leading
        /// controller.
        /// </summary>
        private Quaternion bodyRotation = Quaternion.Identity;

        /// <summary>
        /// Arm offsets in the body's frame. RemapController negates X for the left hand to mirror
        /// the arm.
        /// </summary>
        private Vector3 HEADTOELBOW_OFFSET = new Vector3(0.2f, -0.7f, 0.0f);
        private Vector3 ELBOW_PITCH_OFFSET = new Vector3(-0.2f, 0.55f, -0.08f);
        private Vector3 ELBOWTOWRIST_OFFSET = new Vector3(0, 0, -0.15f);

        private const float ELBOW_PITCH_ANGLE_MIN = 0f;
        private const float ELBOW_PITCH_ANGLE_MAX = 60f;
        private const float ELBOW_TO_XYPLANE_LERP_MIN = .45f;
        private const float ELBOW_TO_XYPLANE_LERP_MAX = .65f;

        /// <summary>
        /// Extra raise added to the elbow offset, scaled by the same pitch factor as the elbow
        /// offset.
        /// </summary>
        public float ElbowRaiseYaxis = -0.3f;
        public float ElbowRaiseZaxis = -0.1f;

        // New body rotation filter
        // ==================================================
        private uint framesOfFreeze = 0;
        private const float mFPS = 75;
        private const float BodyAngleBound = .01f;
        private const float BodyAngleLimitation = .3f;


        private readonly HeadTrackingBridge headTracking;

        public DofRemapper(HeadTrackingBridge headTracking)
        {
            this.headTracking = headTracking;
        }

        private Quaternion prevLeadingControllerRotation;
        private const bool SMOOTH_CONTROLLER_MOVEMENT = true;
        /// <summary>
        /// Point the arm hangs from. It starts at the origin and is pulled 2% toward the head
        /// position on each filter pass while framesOfFreeze is below mFPS.
        /// </summary>
        private Vector3 controllerAnchor;


        private int counter = 0;
        public void Remap3To6Dof(float[] controllerPoseArray, HandType hand, bool isLeadingController)
        {
            // Anything other than a 16-float array is left untouched.
            if (!IsPoseArray(controllerPoseArray))
                return;

            Matrix transposedHeadPoseMatrix = new Matrix(headTracking.LatestPoseMatrix);
            Matrix transposedControllerPoseMatrix = new Matrix(controllerPoseArray);

            // Both matrices are transposed for the math here, and the result is transposed back
            // before copying, so the caller's array keeps its own layout.
            transposedHeadPoseMatrix.Transpose();
            transposedControllerPoseMatrix.Transpose();

            // Only the leading controller moves the body rotation and anchor. The other hand is
            // remapped against whatever they were last set to.
            if (isLeadingController)
                UpdateBodyRotation(transposedHeadPoseMatrix, transposedControllerPoseMatrix);

            Matrix remappedPoseMatrix = RemapController(transposedControllerPoseMatrix, hand);

            remappedPoseMatrix.Transpose();
            // The result overwrites the caller's 16 floats in place.
            Array.Copy(remappedPoseMatrix.ToArray(), controllerPoseArray, 16);
        }

        private void UpdateBodyRotation(Matrix headPoseMatrix, Matrix controllerPoseMatrix)
        {
            Quaternion controllerRotation;
            Quaternion.RotationMatrix(ref controllerPoseMatrix, out controllerRotation);

            Quaternion headRotation;
            Quaternion.RotationMatrix(ref headPoseMatrix, out headRotation);

            Vector3 headForward = QuatMulVector(headRotation, Vector3.ForwardRH);
            headForward.Y = 0;
            headForward.Normalize();

            // The filter reads prevLeadingControllerRotation before it is overwritten on the next
            // line, so these two lines must stay in this order.
            float bodyAngle = BodyRotationFilter2(controllerRotation, headPoseMatrix.TranslationVector);
            prevLeadingControllerRotation = controllerRotation;

            headRotation = FromDirectionalVectors(Vector3.ForwardRH, headForward);
            // bodyAngle is clamped to 0..1, so each call moves at most a fifth of the way toward
            // the head heading; bodyAngle 0.5 moves it 10%. If the controller did not turn,
            // bodyAngle is 0 and the body stays put.
            bodyRotation = Quaternion.Slerp(bodyRotation, headRotation, bodyAngle / 5);
        }

        /// <summary>
        /// Does the same as UpdateBodyRotation but snaps the body heading straight to the head's,
        /// without the filter or the anchor update.
        /// </summary>
        private void UpdateBodyRotation_Simple(Matrix headPoseMatrix, Matrix controllerPoseMatrix)
        {
            Quaternion controllerRotation;
            Quaternion.RotationMatrix(ref controllerPoseMatrix, out controllerRotation);

            Quaternion headRotation;
            Quaternion.RotationMatrix(ref headPoseMatrix, out headRotation);

            Vector3 headForward = QuatMulVector(headRotation, Vector3.ForwardRH);
            headForward.Y = 0;
            headForward.Normalize();

            headRotation = FromDirectionalVectors(Vector3.ForwardRH, headForward);
            bodyRotation = headRotation;
        }

        private Matrix RemapController(Matrix controllerPoseMatrix, HandType hand)
        {
            Vector3 handScalar = new Vector3(hand == HandType.Left ? -1 : 1, 1, 1);

            // "origin rotation" provided by controller pose is baked into 'controllerAnchor' via hmd 'translationVector',
            //  the poses just flow along, and we can continue fresh-calculating origin for every frame
            Quaternion controllerQuat = Quaternion.RotationMatrix(controllerPoseMatrix);
            controllerQuat.Normalize();

            Quaternion bodyQuat_inverse = bodyRotation;
            bodyQuat_inverse.Invert();
            // Expresses the controller rotation relative to the body heading, so the arm geometry
            // below is worked out as if the body faced straight ahead.
            Quaternion relativeQuat = bodyQuat_inverse * controllerQuat;
            relativeQuat.Normalize();

            Vector3 translation = handScalar * HEADTOELBOW_OFFSET;

            Vector3 elbowOffset = handScalar * ELBOW_PITCH_OFFSET +
                new Vector3(0, ElbowRaiseYaxis, ElbowRaiseZaxis);

            // pitch elbow position
            Vector3 relForward = QuatMulVector(relativeQuat, Vector3.ForwardRH);
            // Maps how far the controller points above horizontal onto 0..1 over 60 degrees. Level
            // gives (90-90)/60 = 0, 30 degrees up gives (90-60)/60 = 0.5, and straight up gives
            // 1.5, clamped to 1. Pointing down goes negative and clamps to 0.
            float elbowPitchAngle = (90 - VecAngle(relForward, Vector3.Up) - ELBOW_PITCH_ANGLE_MIN) / ELBOW_PITCH_ANGLE_MAX;
            elbowPitchAngle = Clamp(elbowPitchAngle, 0, 1);
            translation += elbowOffset * elbowPitchAngle;

            // fake elbow motion
            translation = controllerAnchor + QuatMulVector(bodyRotation, translation);

            // wrist position
            Quaternion wristRotation = FromDirectionalVectors(Vector3.ForwardRH, relForward);
            // 0 when the controller points straight ahead of the body, 1 when it points straight
            // back.
            float elbowToXyLerp_normalized = QuatAngle(wristRotation, Quaternion.Identity) / 180;

            // pitching off the wrist axis

            float elbowToXyLerp = ELBOW_TO_XYPLANE_LERP_MIN + elbowToXyLerp_normalized * (ELBOW_TO_XYPLANE_LERP_MAX - ELBOW_TO_XYPLANE_LERP_MIN);
            // The lerp factor runs from 0.45 to 0.65 with that turn; a 90-degree turn gives 0.55.
            // Inverting the partial rotation cancels that fraction of the wrist rotation, so the
            // forearm offset turns less than the controller does.
            Quaternion elbowStabilizer = Quaternion.Lerp(Quaternion.Identity, wristRotation, elbowToXyLerp);
            elbowStabilizer.Invert();

            Vector3 wristOffset = ELBOWTOWRIST_OFFSET * handScalar;
            Quaternion totalRotation = bodyRotation * elbowStabilizer * wristRotation;
            wristOffset = translation + QuatMulVector(totalRotation, wristOffset);

            // The orientation bodyRotation * relativeQuat works out to the controller's own
            // rotation. The position is the wrist point plus a 0.32 step along the controller's
            // -Z, rotated by controllerQuat.
            var computedPoseMatrix =
                Matrix.RotationQuaternion(bodyRotation * relativeQuat) *
                Matrix.Translation(wristOffset) *
                Matrix.Translation(QuatMulVector(controllerQuat, new Vector3(0, 0, -.32f)));

            return computedPoseMatrix;
        }

        private float BodyRotationFilter2(Quaternion curControllerRotation, Vector3 headPosition)
        {
            float bodyAngle = 0;

            // On the first call prevLeadingControllerRotation is the default quaternion. Its zero
            // components make QuatMulVector return the vector unchanged, so angleA is 0.
            try
            {
                // change in angle
                float angleA = 0;
                Vector3 forwardA = Vector3.Zero;

                forwardA = QuatMulVector(prevLeadingControllerRotation, Vector3.ForwardRH);
                // Each angle measures how far the controller's forward direction is turned from
                // straight ahead, so a roll about that direction changes neither angle.
                angleA = QuatAngle(FromDirectionalVectors(Vector3.ForwardRH, forwardA), Quaternion.Identity);

                forwardA = QuatMulVector(curControllerRotation, Vector3.ForwardRH);
                float angleB = QuatAngle(FromDirectionalVectors(Vector3.ForwardRH, forwardA), Quaternion.Identity);

                float angle = (angleB - angleA);
                angle = (angle > 0) ? angle : -angle;

                // Converts the change in degrees to 0..1. Changes up to 0.01 give 0, a change of
                // 0.16 gives 0.5, and 0.31 or more gives 1.
                bodyAngle = Clamp((angle - BodyAngleBound) / BodyAngleLimitation, 0, 1);

                framesOfFreeze = bodyAngle < 1 ? framesOfFreeze + 1 : 0;

                // After mFPS such frames in a row, the anchor stops following the head. bodyAngle
                // is then forced to 0 until the controller turns by a full step again.
                if (framesOfFreeze < mFPS)
                    controllerAnchor = Vector3.Lerp(controllerAnchor, headPosition, 0.02f);
                else
                    bodyAngle = 0;

                if (framesOfFreeze > mFPS)
                    bodyAngle = 0;
            }
            catch (NullReferenceException) { }

            catch (IndexOutOfRangeException) { }

            return bodyAngle;
        }

        public void Remap3To6Dof_GazeModel(float[] controllerPoseArray, HandType hand)
        {
            if (!IsPoseArray(controllerPoseArray))
                return;

            Matrix controllerPoseMatrix = new Matrix(controllerPoseArray);
            controllerPoseMatrix.Transpose();

            Matrix headPoseMatrix = new Matrix(headTracking.LatestPoseMatrix);
            headPoseMatrix.Transpose();
            // forward vector
            Vector3 headForward = QuatMulVector(Quaternion.RotationMatrix(headPoseMatrix), Vector3.ForwardRH);

            // Keeps the controller's rotation and adds to its translation the head position plus
            // one unit along the head's forward vector.
            Matrix computedPoseMatrix =
                controllerPoseMatrix *
                Matrix.Translation(headPoseMatrix.TranslationVector) *
                Matrix.Translation(headForward);

            computedPoseMatrix.Transpose();
            Array.Copy(computedPoseMatrix.ToArray(), controllerPoseArray, 16);
        }

        private static bool IsPoseArray(float[] poseArray)
        {
            // A 4x4 matrix needs exactly 16 floats.
            return poseArray != null && poseArray.Length == 16;
        }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
                value = min;
            else if (value > max)
                value = max;
            return value;
        }


        /// <summary>
        /// Rotates the point by a unit quaternion using the expanded rotation-matrix form, summing
        /// in double before casting back. A quaternion that is not unit length also scales the
        /// result.
        /// </summary>
        public static Vector3 QuatMulVector(Quaternion rotation, Vector3 point)
        {
            float x = rotation.X * 2F;
            float y = rotation.Y * 2F;
            float z = rotation.Z * 2F;
            float xx = rotation.X * x;
            float yy = rotation.Y * y;
            float zz = rotation.Z * z;
            float xy = rotation.X * y;
            float xz = rotation.X * z;
            float yz = rotation.Y * z;
            float wx = rotation.W * x;
            float wy = rotation.W * y;
            float wz = rotation.W * z;

            Vector3 result;
            result.X = (float)((1.0 - ((double)yy + zz)) * point.X + ((double)xy - wz) * point.Y + ((double)xz + wy) * point.Z);
            result.Y = (float)(((double)xy + wz) * point.X + (1.0 - ((double)xx + zz)) * point.Y + ((double)yz - wx) * point.Z);
            result.Z = (float)(((double)xz - wy) * point.X + ((double)yz + wx) * point.Y + (1.0 - ((double)xx + yy)) * point.Z);

            return result;
        }

        public static float VecAngle(Vector3 from, Vector3 to)
        {
            from.Normalize();
            to.Normalize();

            // The dot product is clamped to -1..1 so rounding on parallel vectors cannot push Acos
            // out of range. The result is in degrees, which callers compare against 90.
            return (float)(Math.Acos(Clamp(Vector3.Dot(from, to), -1f, 1f)) * 57.29578f);
        }

        /// <summary>
        /// Builds a shortest-arc rotation from the cross product plus a w term, then normalizes it.
        /// It has no special case for opposite vectors.
        /// </summary>
        static Quaternion FromDirectionalVectors_Simple(Vector3 startVector, Vector3 endVector)
        {
            Quaternion q;
            Vector3 a = Vector3.Cross(startVector, endVector);
            q.X = a.X;
            q.Y = a.Y;
            q.Z = a.Z;
            q.W = (float)(Math.Sqrt(Math.Pow(startVector.Length(), 2) * Math.Pow(endVector.Length(), 2)) + Vector3.Dot(startVector, endVector));
            q.Normalize();
            return q;
        }

        /// <summary>
        /// Shortest-arc rotation from startVector to endVector. Both are normalized first, so their
        /// lengths do not matter.
        /// </summary>
        public static Quaternion FromDirectionalVectors(Vector3 startVector, Vector3 endVector)
        {
            startVector.Normalize();
            endVector.Normalize();

            Quaternion q;
            float d = Vector3.Dot(startVector, endVector);
            if (d >= 1f)
                return Quaternion.Identity;
            else if (d < -0.999999f)
            {
                Vector3 axis = Vector3.Cross(Vector3.UnitX, startVector);
                if (axis.LengthSquared() < 0.0001)
                    axis = Vector3.Cross(Vector3.UnitY, startVector);

                axis.Normalize();
                q = Quaternion.RotationAxis(axis, (float)Math.PI);
                return q;
            }

            // Half-angle form. For perpendicular vectors, d = 0, s = √2 and w ≈ 0.707, which is a
            // 90-degree turn about their cross product.
            double s = Math.Sqrt((1 + d) * 2);
            double invs = 1 / s;
            Vector3 c = Vector3.Cross(startVector, endVector);

            q.X = (float)(c.X * invs);
            q.Y = (float)(c.Y * invs);
            q.Z = (float)(c.Z * invs);
            q.W = (float)(s * 0.5);
            q.Normalize();

            return q;
        }

        public static float QuatAngle(Quaternion a, Quaternion b)
        {
            // Taking the absolute dot product makes q and -q give the same angle, and Min keeps
            // Acos from receiving rounding above 1. The result is in degrees, from 0 to 180.
            return (float)(Math.Acos(Math.Min(Math.Abs(Quaternion.Dot(a, b)), 1f)) * 2 * 57.29578f);
        }
    }
}
