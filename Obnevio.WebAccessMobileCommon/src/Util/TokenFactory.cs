namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// A thin factory over Token.NewToken.
    /// </summary>
    public static class TokenFactory
    {
        /// <summary>
        /// returns a new token
        /// </summary>
        /// <returns>token</returns>
        public static Token NextToken()
        {
            return Token.NewToken();
        }
    }
}
