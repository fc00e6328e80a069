/*
 * Holds arm-model settings, a smooth-follow flag and a head-to-right-elbow offset, read from JSON
 * with the offset stored under the key "Offset.HeadToRightElbow". Default returns a fresh instance
 * on each call. Equality compares the flag, and compares the offset element by element.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Linq;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    public class DofRemapperSettings
    {
        [JsonProperty]
        public bool SmoothFollow { get; set; }

        /// <summary>
        /// The dotted JSON key is taken literally as one property name, not as a nested path.
        /// </summary>
        [JsonProperty("Offset.HeadToRightElbow")]
        public float[] HeadToRightElbow { get; set; }

        public static DofRemapperSettings Default
        {
            get
            {
                return new DofRemapperSettings()
                {
                    SmoothFollow = true,
                    HeadToRightElbow = new[] { 0.2f, -0.4f, 0f }
                };
            }
        }

        /// <summary>
        /// HeadToRightElbow must be non-null on both sides, because SequenceEqual throws on a null
        /// source or argument.
        /// </summary>
        protected bool Equals(DofRemapperSettings other)
        {
            return SmoothFollow == other.SmoothFollow && HeadToRightElbow.SequenceEqual(other.HeadToRightElbow);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((DofRemapperSettings) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (SmoothFollow.GetHashCode() * 397) ^ StructuralComparisons.StructuralEqualityComparer.GetHashCode(HeadToRightElbow);
            }
        }

        public static bool operator ==(DofRemapperSettings left, DofRemapperSettings right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(DofRemapperSettings left, DofRemapperSettings right)
        {
            return !object.Equals(left, right);
        }
    }
}
