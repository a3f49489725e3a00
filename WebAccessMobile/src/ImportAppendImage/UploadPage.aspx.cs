
namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    /// <summary>
    /// The delegate to handle distributed processing done event.
    /// </summary>
    delegate void DistProcDoneHandler(object sender, DistProcDoneArgs e);
}
