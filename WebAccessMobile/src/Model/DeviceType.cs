using System.Web;

namespace Obnevio.WebAccessMobile.Model
{
    /// <summary>
    /// Values are positional from zero, so reordering changes their numbers.
    /// </summary>
    public enum DeviceType
    {
        Phone,
        Pad,
        /// <summary>
        /// A desktop or web client: listings give it full-size pages.
        /// </summary>
        Computer
    }
}
