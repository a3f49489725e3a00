/*
 * Maps mail server settings onto attributes of a configuration node, for use through
 * IMailSettings. String members pass values straight through GetAttribute and SetAttribute. Port
 * and Timeout parse integers and return 0 for an empty attribute. The two booleans are written
 * with bool.ToString and read back through StringUtil.GetBooleanValue with false as the default.
 * Two property names differ from their attribute names: UseSSL uses EnableSSL, and IsVerified uses
 * Verified.
 */
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    internal class MailSettings : ConfigNode, IMailSettings
    {
        public MailSettings(XPathNavigator node) : base(node) { }

        public string Host
        {
            get
            {
                return GetAttribute("Host");
            }
            set
            {
                SetAttribute("Host", value);
            }
        }

        public int Port {
            get
            {
                // An empty or missing port yields 0. Any other text goes to Int32.Parse, so a
                // non-numeric value such as "smtp" throws to the caller instead of falling back to
                // a default.
                if (String.IsNullOrEmpty(GetAttribute("Port")))
                    return 0;
                return Int32.Parse(GetAttribute("Port"));
            }
            set
            {
                SetAttribute("Port", value.ToString());
            }
        }

        public bool UseSSL {
            get
            {
                // This empty check returns false early, which is the same value GetBooleanValue is
                // given as its default.
                if (String.IsNullOrEmpty(GetAttribute("EnableSSL")))
                    return false;
                return StringUtil.GetBooleanValue(GetAttribute("EnableSSL"), false);
            }
            set
            {
                // Writes "True" or "False" to the EnableSSL attribute, not to an attribute named
                // UseSSL.
                SetAttribute("EnableSSL", value.ToString());
            }
        }

        public int Timeout {
            get
            {
                // Same rule as Port: empty gives 0, and any other text goes to Int32.Parse, which
                // throws on non-numeric text.
                if (String.IsNullOrEmpty(GetAttribute("Timeout")))
                    return 0;
                return Int32.Parse(GetAttribute("Timeout"));
            }
            set
            {
                SetAttribute("Timeout", value.ToString());
            }
        }

        public string User
        {
            get
            {
                return GetAttribute("User");
            }
            set
            {
                SetAttribute("User", value);
            }
        }

        public string Password
        {
            get
            {
                return GetAttribute("Password");
            }
            set
            {
                SetAttribute("Password", value);
            }
        }

        public string EWSUrl
        {
            get
            {
                return GetAttribute("EWSUrl");
            }
            set
            {
                SetAttribute("EWSUrl", value);
            }
        }

        public string EWSUser
        {
            get
            {
                return GetAttribute("EWSUser");
            }
            set
            {
                SetAttribute("EWSUser", value);
            }
        }

        public string EWSPassword
        {
            get
            {
                return GetAttribute("EWSPassword");
            }
            set
            {
                SetAttribute("EWSPassword", value);
            }
        }

        public bool IsVerified {
            get
            {
                // Unlike UseSSL, this getter has no separate empty check; the false fallback is
                // left to GetBooleanValue.
                return StringUtil.GetBooleanValue(GetAttribute("Verified"), false);
            }
            set
            {
                SetAttribute("Verified", value.ToString());
            }
        }

        public string ReplyEmail
        {
            get
            {
                return GetAttribute("ReplyEmail");
            }
            set
            {
                SetAttribute("ReplyEmail", value);
            }
        }

        public string ReplyDisplayName
        {
            get
            {
                return GetAttribute("ReplyDisplayName");
            }
            set
            {
                SetAttribute("ReplyDisplayName", value);
            }
        }

        /// <summary>
        /// Kept as raw text rather than parsed into a bool, so callers receive whatever string the
        /// attribute holds.
        /// </summary>
        public string PasswordRequired
        {
            get
            {
                return GetAttribute("PasswordRequired");
            }
            set
            {
                SetAttribute("PasswordRequired", value);
            }
        }
    }
}
