using System.Web;
using LfAuthenticationLib;

namespace Obnevio.WebAccessMobileCommon.Connection
{
    /// <summary>
    /// The type of authentication WAM is using.
    /// </summary>
    public enum WAMAuthentication_Type
    {
        /// <summary>
        /// <para>LF Authentication</para>
        /// </summary>
        LF,
        /// <summary>
        /// <para>Windows Authentication</para>
        /// </summary>
        WINDOWS,
        /// <summary>
        /// <para>Automatic Authentication (Chooses LF or Windows)</para>
        /// </summary>
        AUTO,
        /// <summary>
        /// <para>Custom profile </para>
        /// </summary>
        PROFILE,
        /// <summary>
        /// <para>Obnevio Directory Server</para>
        /// </summary>
        LFDS
    }

    /// <summary>
    /// Flags can be combined: ForceLogin | ValidateConnection is 3.
    /// </summary>
    [System.Flags]
    public enum WAMLoginOptions
    {
        None = 0,
        ForceLogin = 1,
        /// <summary>
        /// 1 &lt;&lt; 1 is 2; the next option would be 1 &lt;&lt; 2, which is 4.
        /// </summary>
        ValidateConnection = 1 << 1,
    }
}
