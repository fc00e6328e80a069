/*
 * Motion-controller settings serialized with protobuf: trigger scaling, velocity use, per-hand
 * position and orientation offsets, pose age, calibration type, controller choice, a headset
 * transform offset and an enable flag. The constructor and Default both start every array as
 * non-null. Default also sets TriggerAnalogMultiplier to 2.5 and UseVelocity to true, where the
 * constructor leaves them at 0 and false. GetCopy returns an instance whose arrays are all new, so
 * editing the copy leaves the original unchanged. Equality compares every field, and compares
 * arrays element by element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ProtoBuf;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    [ProtoContract]
    public class FinchSettings
    {
        /// <summary>
        /// This runs before Default's object initializer, so Default replaces these arrays with new
        /// ones holding the same values.
        /// </summary>
        public FinchSettings()
        {
            ControllerLocalPositionOffsetLeft = new float[3];
            ControllerLocalPositionOffsetRight = new float[3];
            ControllerLocalOrientationOffsetLeft = new float[] {0.0f, 0.0f, 0.0f, 1.0f};
            ControllerLocalOrientationOffsetRight = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };
            HmdTransformUpdateLocalOffset = new float[3];
            PoseAgeSec = 0.04f;
            ControllerToUse = "Shift";
            IsEnabled = false;
        }

        /// <summary>
        /// Protobuf field numbers identify each value in stored or sent data. Number 9 is not
        /// assigned, and renumbering or reusing a field changes how existing data is read.
        /// </summary>
        [ProtoMember(1)]
        public float TriggerAnalogMultiplier { get; set; }

        [ProtoMember(2)]
        public bool UseVelocity { get; set; }

        /// <summary>
        /// Position offsets hold three values and orientation offsets hold four, and GetCopy
        /// depends on these lengths.
        /// </summary>
        [ProtoMember(3, OverwriteList = true)]
        public float[] ControllerLocalPositionOffsetLeft { get; set; }

        [ProtoMember(4, OverwriteList = true)]
        public float[] ControllerLocalPositionOffsetRight { get; set; }

        [ProtoMember(5, OverwriteList = true)]
        public float[] ControllerLocalOrientationOffsetLeft { get; set; }

        [ProtoMember(6, OverwriteList = true)]
        public float[] ControllerLocalOrientationOffsetRight { get; set; }

        [ProtoMember(7)]
        public float PoseAgeSec { get; set; }

        [ProtoMember(8)]
        public int CalibrationType { get; set; }

        [ProtoMember(10)]
        public string ControllerToUse { get; set; }

        [ProtoMember(11, OverwriteList = true)]
        public float[] HmdTransformUpdateLocalOffset { get; set; }

        [ProtoMember(12)]
        public bool IsEnabled { get; set; }

        public static FinchSettings Default {
            get {
                return new FinchSettings()
                {
                    TriggerAnalogMultiplier = 2.5f,
                    UseVelocity = true,
                    PoseAgeSec = 0.04f,
                    ControllerLocalPositionOffsetLeft = new float[3],
                    ControllerLocalPositionOffsetRight = new float[3],
                    ControllerLocalOrientationOffsetLeft = new float[] { 0.0f, 0.0f, 0.0f, 1.0f },
                    ControllerLocalOrientationOffsetRight = new float[] { 0.0f, 0.0f, 0.0f, 1.0f },
                    HmdTransformUpdateLocalOffset = new float[3],
                    ControllerToUse = "Shift",
                    IsEnabled = false
                };
            }
        }

        /// <summary>
        /// Copies each array into a new buffer of the expected length. CopyTo throws if a source is
        /// longer than 3, or longer than 4 for orientation. A shorter source leaves the buffer's
        /// starting values in place: a two-element orientation keeps its last two entries as 0 and
        /// 1.
        /// </summary>
        public FinchSettings GetCopy()
        {
            var controllerLocalPositionOffsetLeft = new float[3];
            ControllerLocalPositionOffsetLeft.CopyTo(controllerLocalPositionOffsetLeft, 0);
            var controllerLocalPositionOffsetRight = new float[3];
            ControllerLocalPositionOffsetRight.CopyTo(controllerLocalPositionOffsetRight, 0);
            var controllerLocalOrientationOffsetLeft = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };
            ControllerLocalOrientationOffsetLeft.CopyTo(controllerLocalOrientationOffsetLeft, 0);
            var controllerLocalOrientationOffsetRight = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };
            ControllerLocalOrientationOffsetRight.CopyTo(controllerLocalOrientationOffsetRight, 0);
            var hmdUpdateLocalOffset = new float[3];
            HmdTransformUpdateLocalOffset.CopyTo(hmdUpdateLocalOffset, 0);

            // ControllerToUse is shared by reference, but because strings are immutable the copy
            // cannot change the original's value through it.
            return new FinchSettings()
            {
                TriggerAnalogMultiplier = TriggerAnalogMultiplier,
                UseVelocity = UseVelocity,
                PoseAgeSec = PoseAgeSec,
                CalibrationType = CalibrationType,
                ControllerLocalPositionOffsetLeft = controllerLocalPositionOffsetLeft,
                ControllerLocalPositionOffsetRight = controllerLocalPositionOffsetRight,
                ControllerLocalOrientationOffsetLeft = controllerLocalOrientationOffsetLeft,
                ControllerLocalOrientationOffsetRight = controllerLocalOrientationOffsetRight,
                HmdTransformUpdateLocalOffset = hmdUpdateLocalOffset,
                ControllerToUse = this.ControllerToUse,
                IsEnabled = this.IsEnabled
            };
        }

        /// <summary>
        /// TriggerAnalogMultiplier is compared with float.Equals, which is exact. PoseAgeSec is
        /// compared against float.Epsilon, which in practice also passes only equal values. Every
        /// array must be non-null on both sides or SequenceEqual throws, and ControllerToUse
        /// compares ordinally, with null equal only to null.
        /// </summary>
        protected bool Equals(FinchSettings other)
        {
            return TriggerAnalogMultiplier.Equals(other.TriggerAnalogMultiplier) &&
                   UseVelocity == other.UseVelocity &&
                   Math.Abs(PoseAgeSec - other.PoseAgeSec) < float.Epsilon &&
                   ControllerLocalPositionOffsetLeft.SequenceEqual(other.ControllerLocalPositionOffsetLeft) &&
                   ControllerLocalPositionOffsetRight.SequenceEqual(other.ControllerLocalPositionOffsetRight) &&
                   ControllerLocalOrientationOffsetRight.SequenceEqual(other.ControllerLocalOrientationOffsetRight) &&
                   ControllerLocalOrientationOffsetLeft.SequenceEqual(other.ControllerLocalOrientationOffsetLeft) &&
                   HmdTransformUpdateLocalOffset.SequenceEqual(other.HmdTransformUpdateLocalOffset) &&
                   ControllerToUse == other.ControllerToUse &&
                   CalibrationType == other.CalibrationType &&
                   IsEnabled == other.IsEnabled;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((FinchSettings) obj);
        }

        /// <summary>
        /// Starts from TriggerAnalogMultiplier times 397 and XORs in each other field in turn.
        /// ControllerToUse must be non-null here because its GetHashCode is called directly.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = TriggerAnalogMultiplier.GetHashCode() * 397;
                hashCode = hashCode ^ UseVelocity.GetHashCode();
                hashCode = hashCode ^ PoseAgeSec.GetHashCode();
                hashCode = hashCode ^ CalibrationType.GetHashCode();
                hashCode = hashCode ^ StructuralComparisons.StructuralEqualityComparer.GetHashCode(ControllerLocalPositionOffsetLeft);
                hashCode = hashCode ^ StructuralComparisons.StructuralEqualityComparer.GetHashCode(ControllerLocalPositionOffsetRight);
                hashCode = hashCode ^ StructuralComparisons.StructuralEqualityComparer.GetHashCode(ControllerLocalOrientationOffsetLeft);
                hashCode = hashCode ^ StructuralComparisons.StructuralEqualityComparer.GetHashCode(ControllerLocalOrientationOffsetRight);
                hashCode = hashCode ^ StructuralComparisons.StructuralEqualityComparer.GetHashCode(HmdTransformUpdateLocalOffset);
                hashCode = hashCode ^ ControllerToUse.GetHashCode();
                hashCode = hashCode ^ IsEnabled.GetHashCode();

                return hashCode;
            }
        }

        /// <summary>
        /// Goes through object.Equals, so two nulls are equal and a null compared with an instance
        /// is not, before the typed Equals runs.
        /// </summary>
        public static bool operator ==(FinchSettings left, FinchSettings right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(FinchSettings left, FinchSettings right)
        {
            return !object.Equals(left, right);
        }
    }
}
