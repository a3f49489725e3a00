/*
 * Three client platform values, numbered from zero by default.
 */
using System.Web;

namespace Obnevio.WebAccessMobile.Model
{
    public enum PlatformType
    {
        Android,
        iOS,
        Windows
    }
}
