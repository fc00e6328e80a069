/*
 * Email contact choice. Unknown is 0, the value of an unset field.
 */
namespace NORRARO.WebAPI.Contracts.Types
{
    public enum ContactPreferences
    {
        Unknown = 0,
        AllowEmails,
        DenyEmails
    }
}
