/*
 * Immutable record of the four field-of-view extents, built from JSON through its constructor.
 * Equality compares all four sides as exact floats, and == goes through the default comparer so
 * nulls are handled. ToString prints each side with two decimals in the invariant culture.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    public class FieldOfView
    {
        public readonly float Left;
        public readonly float Right;
        public readonly float Top;
        public readonly float Bottom;

        [JsonConstructor]
        public FieldOfView(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public override bool Equals(object obj)
        {
            var view = obj as FieldOfView;

            return view != null &&
                   Left == view.Left &&
                   Right == view.Right &&
                   Top == view.Top &&
                   Bottom == view.Bottom;
        }

        /// <summary>
        /// EqualityComparer handles nulls: two nulls are equal, and a single null is unequal
        /// without Equals being called on a null reference.
        /// </summary>
        public static bool operator ==(FieldOfView view1, FieldOfView view2)
        {
            return EqualityComparer<FieldOfView>.Default.Equals(view1, view2);
        }

        public static bool operator !=(FieldOfView view1, FieldOfView view2)
        {
            return !(view1 == view2);
        }

        public override string ToString()
        {
            // An empty culture name gives the invariant culture, so the decimal separator is
            // always a dot. For example, 45 prints as "45.00" on every machine.
            var invariantCulture = new CultureInfo("");
            return $"{Left.ToString("0.00", invariantCulture)} {Right.ToString("0.00", invariantCulture)}" +
                $" {Top.ToString("0.00", invariantCulture)} {Bottom.ToString("0.00", invariantCulture)}";
        }

        /// <summary>
        /// Folds the four sides into the hash in a fixed order, starting from a fixed seed.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 551583723;
            hashCode = hashCode * -1521134295 + Left.GetHashCode();
            hashCode = hashCode * -1521134295 + Right.GetHashCode();
            hashCode = hashCode * -1521134295 + Top.GetHashCode();
            hashCode = hashCode * -1521134295 + Bottom.GetHashCode();
            return hashCode;
        }

        public static FieldOfView GetDefault()
        {
            return new FieldOfView(45f, 45f, 45f, 45f);
        }
    }
}
