/*
 * Marks properties only and carries no data, so code can test only for its presence.
 */
using System;

namespace Obnevio.WebAccessMobileCommon.UserSettings
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExposedUserSetting : Attribute
    {
        public ExposedUserSetting()
            : base()
        {
        }
    }
}
