/*
 * Price and display data for one purchasable product: numeric and formatted effective and original
 * prices, discount reason and expiry, name, description and whether it can be bought.
 */
using System;
using NORRARO.WebAPI.Contracts.DTO.Responses.Store;

namespace NORRARO.WebAPI.Contracts.DTO.Responses
{
    public class ProductInfoDTO
    {
        public String UniqueName { get; set; }
        public decimal PriceEffective { get; set; }
        public decimal PriceOriginal { get; set; }
        public String PriceEffectiveString { get; set; }
        public String PriceOriginalString { get; set; }
        public String DiscountReason { get; set; }
        public String DiscountExpires { get; set; }

        public String Name { get; set; }
        public String Description { get; set; }

        /// <summary>
        /// Always returns true and has no setter.
        /// </summary>
        public bool HasReqs { get { return true; } }

        public bool CanBePurchased { get; set; }

        public ProductInfoDTO()
        { }
    }
}
