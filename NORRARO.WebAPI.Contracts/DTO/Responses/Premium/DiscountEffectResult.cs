/*
 * Result of applying a discount code to a premium price.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Premium
{
    public enum DiscountEffectResult
    {
        None,
        CodeLoweredPrice,
        Invalid
    }
}
