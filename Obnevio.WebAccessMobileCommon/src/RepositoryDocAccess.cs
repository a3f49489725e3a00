using System;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.DocumentServices;
using System.Security.Principal;
#if !XAMARIN
using System.Web;
#else
using Xamarin.Forms;
#endif

namespace Obnevio.WebAccessMobileCommon
{
    public enum LFDocHandleType
    {
        BY_NAME = 0, BY_ID = 1
    }

    public enum Client_Fuzzy_Type
    {
        FUZZY_TYPE_NONE_FUZZY = 0,
        FUZZY_TYPE_BY_LETTER_NUM = 1,          // define different fuzzy searching type.
        FUZZY_TYPE_BY_PERCENTAGE = 2
    }

    public interface IStoredContent
    {
        global::Obnevio.WebAccessMobileCommon.Util.Token Token { get; }
        String mimeType { get; }
    }
}
