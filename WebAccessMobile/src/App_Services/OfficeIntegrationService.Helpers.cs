using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Services;
using Obnevio.RepositoryAccess;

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
        /// The choices of a list field: each value once, in the order given, empty values left out.
        /// </summary>
        private static string[] NormalizeFieldListValue(IEnumerable<string> values)
        {
            return values.Where(v => !string.IsNullOrEmpty(v)).Distinct().ToArray();
        }

        /// <summary>
        /// The service's name for a repository field type; Unknown for a type the service does not
        /// name.
        /// </summary>
        private static OPFieldType From(FieldType fieldType)
        {
            switch (fieldType)
            {
                case FieldType.String: return OPFieldType.String;
                case FieldType.Date: return OPFieldType.Date;
                case FieldType.Time: case FieldType.TimeOnly: return OPFieldType.Time;
                case FieldType.DateTime: case FieldType.Datetime: return OPFieldType.DateTime;
                case FieldType.List: return OPFieldType.List;
                case FieldType.Number: return OPFieldType.Numeric;
                case FieldType.Blob: return OPFieldType.Binary;
                case FieldType.Short: return OPFieldType.Short;
                case FieldType.Long: case FieldType.Integer: case FieldType.LongInteger: return OPFieldType.Long;
                default: return OPFieldType.Unknown;
            }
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
