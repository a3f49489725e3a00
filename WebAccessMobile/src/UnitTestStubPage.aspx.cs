using System;
using System.Web.UI.HtmlControls;

namespace Obnevio.WebAccessMobile
{
	/// <summary>
	/// Summary description for UnitTestStubPage.
	/// </summary>
	public class UnitTestStubPage : System.Web.UI.Page
	{
		protected HtmlForm form1;

		/// <summary>
		/// Deliberately empty so the page loads with nothing but its form for unit tests.
		/// </summary>
		protected void Page_Load(object sender, System.EventArgs e)
		{
		}
	}
}
