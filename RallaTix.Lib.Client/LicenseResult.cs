/*
 * Outcome codes for a license request; Ok is zero and therefore the default value.
 */
namespace RallaTix.Lib.Client {

    public enum LicenseResult {
        Ok,
        UnrecognizedInvoiceId,
        UnrecognizedRedeemableCode,
        InvalidEmailOrPassword,
        UserHasNoPasswordSet,
        InternalError
    };

}
