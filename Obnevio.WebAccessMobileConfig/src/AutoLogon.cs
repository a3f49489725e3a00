/*
 * Exposes auto logon settings as attributes of one configuration element, reading and writing them
 * through ConfigNode's encoded attribute helpers.
 */
using System;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    public class AutoLogon : ConfigNode, IAutoLogon
    {
        public AutoLogon(XPathNavigator node) : base(node) { }

        public string ProfileName
        {
            get
            {
                string p = GetAttribute("ProfileName", "");
                // The default applies only when reading; it is not written back to the element.
                p = string.IsNullOrEmpty(p) ? "WAAutoLogonProfile" : p; // For WA backward compatibility, default to WAAutoLogonProfile
                return p;
            }
            set
            {
                SetAttribute("ProfileName", value);
            }
        }

        public string UserName
        {
            get
            {
                return GetAttribute("UserName");
            }
            set
            {
                SetAttribute("UserName", value);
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

        public bool PromptForLogin
        {
            get
            {
                // Only "true" in any letter case counts; a missing attribute or any other text,
                // including "1", reads as false.
                if ("true".Equals(GetAttribute("PromptForLogin", ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
                return false;
            }
            set
            {
                // Always writes lowercase "true" or "false", unlike the bool overload of
                // SetAttribute, which writes "True" or "False".
                if (value)
                {
                    SetAttribute("PromptForLogin", "true");
                }
                else
                {
                    SetAttribute("PromptForLogin", "false");
                }
            }
        }
    }
}
