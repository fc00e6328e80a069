/*
 * Four viewport corners stored as SharpDX two-component vectors, with value equality across all
 * corners. Default spans -1 to 1 on both axes, with the top edge at y = 1.
 */
using SharpDX;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    public struct ViewportBounds
    {
        public Vector2 TopLeft;
        public Vector2 TopRight;

        public Vector2 BotLeft;
        public Vector2 BotRight;


        /// <summary>
        /// Compares the corners one by one with Vector2.Equals; both == and Equals(object) end up
        /// here.
        /// </summary>
        public bool Equals(ViewportBounds other)
        {
            return TopLeft.Equals(other.TopLeft) && TopRight.Equals(other.TopRight) 
                && BotLeft.Equals(other.BotLeft) && BotRight.Equals(other.BotRight);
        }

        public override bool Equals(object obj)
        {
            if (obj is ViewportBounds bounds)
                return Equals(bounds);

            return false;
        }

        /// <summary>
        /// Seeds with TopLeft and folds in the other corners in a fixed order, multiplying by 397
        /// each time, so swapping two corners usually changes the hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = TopLeft.GetHashCode();
                hashCode = (hashCode*397) ^ TopRight.GetHashCode();
                hashCode = (hashCode*397) ^ BotLeft.GetHashCode();
                hashCode = (hashCode*397) ^ BotRight.GetHashCode();
                return hashCode;
            }
        }

        public static bool operator ==(ViewportBounds a, ViewportBounds b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ViewportBounds a, ViewportBounds b)
        {
            return !(a == b);
        }

        public static ViewportBounds Default
        {
            get
            {
                return new ViewportBounds()
                {
                    TopLeft = new Vector2(-1, 1),
                    TopRight = new Vector2(1, 1),
                    BotLeft = new Vector2(-1, -1),
                    BotRight = new Vector2(1, -1)
                };
            }
        }
    }
}
