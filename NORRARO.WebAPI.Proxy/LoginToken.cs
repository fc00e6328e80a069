/*
 * Holds a token string and its user name, with an expiry time computed once from a lifetime in
 * seconds using the local clock.
 */
namespace NORRARO.WebAPI.Proxy
{
    using System;

    public class LoginToken
    {
        public string Token { get; private set; }
        public DateTime ExpirationDate { get; private set; }
        public string UserName { get; private set; }

        public LoginToken(string token, long expiresIn, string userName)
        {
            ExpirationDate = DateTime.Now.AddSeconds(expiresIn);
            Token = token;
            UserName = userName;
        }



        public bool IsExpired
        {
            get
            {
                // A null or empty token counts as expired whatever the date.
                if (string.IsNullOrEmpty(Token))
                    return true;

                return ExpirationDate < DateTime.Now;
            }
        }

        /// <summary>
        /// Returns true when expiry falls before now plus minutes, for example ExpiresIn(5) on a
        /// token with 4 minutes left, or on any token already expired.
        /// </summary>
        public bool ExpiresIn(double minutes)
        {
            return DateTime.Now.AddMinutes(minutes) > ExpirationDate;
        }




    }
}
