/*
 * Declares an internal, memberless class named Attributes.
 */
using NORRARO.WebAPI.Contracts.DTO.Responses.Store;
using NORRARO.WebAPI.Contracts.i18n;

namespace NORRARO.WebAPI.Contracts
{
    class Attributes
    {
    }
}
