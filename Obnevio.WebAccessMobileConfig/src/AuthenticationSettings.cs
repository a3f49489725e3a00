using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Wraps the authentication node. Every read goes back to the XML attribute, so changes made
    /// through the setters show up on the next get.
    /// </summary>
    public class AuthenticationSettings : ConfigNode
    {
        public AuthenticationSettings(XPathNavigator node)
            : base(node)
        {

        }

        /// <summary>
        /// CookieAuthentication dictates how the proxy will handle session cookies. It determines
        /// what it will do with a session cookie that matches the requested repository but was not
        /// created for the requested profile. Some repositories care more about being correct about
        /// which account the current user is logged in with than others but it can be important even
        /// if the account has the same permissions as one that they could switch to.
        /// Posible Values:
        ///      Any - ignore any mismatch and send an existing session cookie for the repository
        ///      AnyWindows - if the cookie does not match the requested profile, ignore the mismatch if both accounts are windows accounts
        ///      Profile - if the cookie does not match the requested profile, delete the cookie and attempt to log in again as the requested profile
        ///      None - ignores the session cookie completely and will discard it upon receipt if a session cookie is sent with the login calls.
        /// </summary>
        public CookieAuthenticationMode CookieAuthenticationMode
        {
            get
            {
                // An empty or absent attribute falls through to AnyProfile. A value that is not a
                // member name makes Enum.Parse throw, and nothing here catches it. The match is
                // case-sensitive.
                string value = GetAttribute("CookieAuthentication");
                if (!string.IsNullOrEmpty(value))
                {
                    object parsedValue = Enum.Parse(typeof(CookieAuthenticationMode), value);
                    if (parsedValue != null)
                        return (CookieAuthenticationMode)parsedValue;
                }
                return CookieAuthenticationMode.AnyProfile;
            }
            set
            {
                // Stored as the enum member name, so the getter parses it back unchanged.
                SetAttribute("CookieAuthentication", value.ToString());
            }
        }

        /// <summary>
        /// Show Windows Authentication checkbox for Login/Repository Selection page
        /// </summary>
        public bool ShowWinAuthBox
        {
            get
            {
                string val = GetAttribute("ShowWinAuthBox");
                // Only the exact string "1" counts as true; "true" or "yes" read as false.
                return val == "1";
            }
            set
            {
                SetAttribute("ShowWinAuthBox", value ? "1" : "0");
            }
        }
    }
}
