/*
 * Describes the result of applying a discount code to a price: outcome, original and discounted
 * prices, reason, EU flag and expiry. Instances come only from the three factory methods, because
 * the constructor and most setters are private.
 */
using System;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Premium
{
    public class DiscountEffectDTO
    {
        public string Code { get; set; }
        public decimal? OriginalPrice { get; private set; }
        public decimal? DiscountedPrice { get; private set; }
        public string Reason { get; private set; }
        public bool IsEU { get; private set; }
        public DateTime? ExpirationDate { get; private set; }
        public DiscountEffectResult Result { get; set; }
        
        /// <summary>
        /// A private constructor forces callers to use the factories, which set the price fields
        /// consistently.
        /// </summary>
        private DiscountEffectDTO()
        {

        }

        /// <summary>
        /// Marks the result as Invalid, leaves both prices null and keeps the failure reason.
        /// </summary>
        public static DiscountEffectDTO CreateError(string failureReason)
        {
            return new DiscountEffectDTO { Result = DiscountEffectResult.Invalid, OriginalPrice = null, DiscountedPrice = null, Reason = failureReason };
        }

        /// <summary>
        /// Result None, with both prices equal to the baseline. For example, CreateEmpty(20) gives
        /// 20 and 20.
        /// </summary>
        public static DiscountEffectDTO CreateEmpty(decimal baselinePrice)
        {
            return new DiscountEffectDTO { Result = DiscountEffectResult.None, OriginalPrice = baselinePrice, DiscountedPrice = baselinePrice };
        }

        public static DiscountEffectDTO Create(decimal originalPrice, decimal discountedPrice, string discountReason, string code, bool isEu, DiscountEffectResult result)
        {
            // The discounted price must be strictly lower. For example, 20 and 15 passes, while 20
            // and 20 or 20 and 25 throws. Expiry is never set here and stays null.
            if (discountedPrice >= originalPrice)
                throw new ArgumentException("discountedPrice needs to be lower than originalPrice");
            return new DiscountEffectDTO { Result = result, OriginalPrice = originalPrice, DiscountedPrice = discountedPrice, Reason = discountReason, IsEU = isEu, Code = code };
        }
    }
}
