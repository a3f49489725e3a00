namespace Obnevio.WebAccessMobileResources
{
    using System.Resources;
    using System.Threading;

    /// <summary>
    /// This class provides access to the access resource strings of Web Access MAnager. This class 
    /// includes methods that retrieve their corresponding strings, localized strings, etc. 
    /// </summary>
    public partial class StringTable
    {
        private static ResourceManager _WAMobileStringsResourceManager = null;
        private static ResourceManager WAMobileStringsResourceManager
        {
            get
            {
                if (_WAMobileStringsResourceManager == null)
                {
                    // This manager holds the mobile client's own strings. It is lazily created
                    // without locking, like the managers in the shared part of StringTable.
                    _WAMobileStringsResourceManager = new ResourceManager("Obnevio.WebAccessMobileResources.WebAccessMobileStrings", System.Reflection.Assembly.GetExecutingAssembly());
                }
                return _WAMobileStringsResourceManager;
            }
        }
        private static ResourceManager _WAMobileLanguageStringsResourceManager = null;
        private static ResourceManager WAMobileLanguageStringsResourceManager
        {
            get
            {
                if (_WAMobileLanguageStringsResourceManager == null)
                {
                    _WAMobileLanguageStringsResourceManager = new ResourceManager("Obnevio.WebAccessMobileResources.LanguageNames", System.Reflection.Assembly.GetExecutingAssembly());
                }
                return _WAMobileLanguageStringsResourceManager;
            }
        }
        
        /// <summary>
        /// Returns the strings for given resource ID.
        /// </summary>
        /// <param name="resourceId">The resource ID of the string.</param>
        /// <returns>The string for given resource ID.</returns>
        public static string GetLanguageString(string resourceId)
        {
            // Turns a display name into a resource key: "(" becomes "_", ")" is dropped, and
            // spaces become "_". For example, "Chinese (Simplified)" becomes
            // "Chinese__Simplified"; the space and the "(" each give an underscore.
            string transformedLanguage = resourceId.Replace("(", "_").Replace(")", "").Replace(" ", "_");
            ResourceSet rs = WAMobileLanguageStringsResourceManager.GetResourceSet(Thread.CurrentThread.CurrentUICulture, true, true);
            string text = rs.GetString(transformedLanguage);
            if (string.IsNullOrEmpty(text))
            {
                // Falls back to the en-US language name before finally returning the original,
                // untransformed name.
                rs = WAMobileLanguageStringsResourceManager.GetResourceSet(System.Globalization.CultureInfo.CreateSpecificCulture("en-US"), true, true);
                text = rs.GetString(transformedLanguage);
                if (string.IsNullOrEmpty(text))
                {
                    return resourceId;
                }
            }

            return text;
        }
    }
}
