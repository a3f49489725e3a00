using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileConfig.Util;

namespace Obnevio.WebAccessMobile.App_Services
{
    /// <summary>
    /// Members that the other parts of the service call and that none of them declares.
    /// </summary>
    public partial class OfficeIntegrationService : WebService
    {
        /// <summary>
        /// Largest signing image kept as it is, in pixels; larger images are scaled down to fit.
        /// </summary>
        private const int MAX_WIDTH = 400;
        private const int MAX_HEIGHT = 200;

        /// <summary>
        /// The user's setting under the given key, as stored (null when it is not set).
        /// </summary>
        private string GetUserSettingAsString(WAMUserSettings settings, string key)
        {
            return settings[key];
        }

        /// <summary>
        /// The user's setting under the given key as a flag; defaultValue when it is not set or is
        /// not a yes/no value.
        /// </summary>
        private bool GetUserSettingAsBoolean(WAMUserSettings settings, string key, bool defaultValue)
        {
            return StringUtil.GetBooleanValue(settings[key], defaultValue);
        }

        /// <summary>
        /// The choices of a list field: each value once, in the order given, empty values left out.
        /// </summary>
        private static string[] NormalizeFieldListValue(IEnumerable<string> values)
        {
            return values.Where(v => !string.IsNullOrEmpty(v)).Distinct().ToArray();
        }

        /// <summary>
        /// The service's name for a repository field type (the names are the same); Unknown for a
        /// type the service does not name.
        /// </summary>
        private static OPFieldType From(FieldType fieldType)
        {
            OPFieldType result;
            return Enum.TryParse(fieldType.ToString(), out result) ? result : OPFieldType.Unknown;
        }

        /// <summary>
        /// The service's name for a repository field format (the names are the same); None for a
        /// format the service does not name.
        /// </summary>
        private static OPFieldFormat From(FieldFormat format)
        {
            OPFieldFormat result;
            return Enum.TryParse(format.ToString(), out result) ? result : OPFieldFormat.None;
        }
    }
}
