namespace Obnevio.WebAccessMobileCommon.UserSettings
{
    /// <summary>
    /// <para> All lockdown properties, including App specific ones. </para>
    /// </summary>
    public enum LockdownProp
    {
        /// <summary>
        /// <para> Minimum search character count</para>
        /// </summary>
        SearchSettings = 0,
        /// <summary>
        /// <para> Annotation stamp style</para>
        /// </summary>
        AnnotationStyle = 1,
        /// <summary>
        /// <para> Imaging - Advanced Import property </para>
        /// </summary>
        AdvancedImport = 2,
        /// <summary>
        /// <para> All Search settings in the bottom sheet </para>
        /// </summary>
        QuickSearch = 3,
        /// <summary>
        /// <para> Settings within the Customize Toolbar dialog accessible through the profile settings page </para>
        /// </summary>
        CustomToolbar = 4,
        /// <summary>
        /// <para> Browse toolbar </para>
        /// </summary>
        BrowseToolbar = 5,
        /// <summary>
        /// <para> Record toolbar </para>
        /// </summary>
        RecordToolbar = 6,
        /// <summary>
        /// <para> Cases toolbar </para>
        /// </summary>
        CasesToolbar = 7,
        /// <summary>
        /// <para> Document Viewer toolbar </para>
        /// </summary>
        DocViewerToolbar = 8,
    };
}
