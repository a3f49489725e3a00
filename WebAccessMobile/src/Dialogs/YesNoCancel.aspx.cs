/*
 * Configures a confirmation dialog from its query string: the buttons, the message text, the title
 * and a "don't show this again" checkbox. The confirm type in "c" is looked up by index in four
 * parallel arrays, so entry i of each array describes the same type. A match picks the user
 * attribute key and, for some types, switches to an OK-only dialog. The message comes from one of
 * several query parameters: some are looked up in the string table, some are HTML-encoded, and one
 * can be filled with a repository entry's name. GetSettingsKey uses the same index lookup to name
 * the client setting for the type.
 */
namespace Obnevio.WebAccessMobile.Dialogs
{
    using Obnevio.WebAccessMobileConfig.Configurations;
    using Obnevio.WebAccessMobileCommon.Pages;
    using Obnevio.WebAccessMobileCommon.Util;
    using Obnevio.WebAccessMobileResources;
    using System;
    using System.Linq;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;

    /// <summary>
    /// This dialog presents a message to the user, and gives them the options yes, no and cancel.
    /// </summary>
    public class YesNoCancel : DialogPage
    {
        protected HtmlTitle Title;
        protected HtmlForm form1;
        /// <summary>
        /// Receives the message text; most sources are HTML-encoded, but the "dwhtml" text is
        /// inserted as HTML.
        /// </summary>
        protected HtmlGenericControl DESCRIPTION;
        protected CheckBox cbDoNotDisplayAgain;

        /// <summary>
        /// This array represents the confirm types that are supported in this dialog.
        /// </summary>
        public readonly string[] supportedConfirmTypes = new string[] {
            // 0
            "CONFIRM_ANN_DELETE",
            "CONFIRM_MOVE_COPY",
            "CONFIRM_PAGE_DELETE",
            "CONFIRM_SAVE_DOC",
            "CONFIRM_SCAN_MODE",
            // 5
            "CONFIRM_EXIT_LF",
            "CONFIRM_INSERT_BEFORE_PAGE",
            "CONFIRM_DELETE_EMPTY_DOC",
            "CONFIRM_RECYCLE_ENTRIES",
            "CONFIRM_CREATE_NEW_FOLDER",
            // 10
            "CONFIRM_NO_LOC_FOR_RANGE",
            "CONFIRM_WARN_VERSION_NO_SAVE",
            "CONFIRM_NO_LOCATIONS_FOR_RANGE",
            "CONFIRM_DELETE_SIGNATURE",
            "CONFIRM_BAD_ATTACH_CHECKSUM",
            // 15
            "CONFIRM_BAD_IMAGE_EXPORT_CHECKSUM",
            "CONFIRM_BAD_IMAGE_DISPLAY_CHECKSUM",
            "CONFIRM_BAD_EDOC_EXPORT_CHECKSUM",
            "CONFIRM_BAD_FOLDER_EXPORT_CHECKSUM",
            "CONFIRM_BAD_EMAIL_CHECKSUM",
            // 20
            "DELETE_COUNTER_SIGNED_SIGNATURE",
            "CONFIRM_DELETE_VERSION",
            "CONFIRM_REVERT_TO_VERSION",
            "CONFIRM_START_TRACKING"
        };

        /// <summary>
        /// This array represents the corresponding settings key to the supportedConfirmTypes.
        /// </summary>
        public readonly string[] supportedClientSettingsKeys = new string[] {
            // 0
            "ConfirmAnnDelete",
            "ConfirmMoveCopy",
            "ConfirmPageDelete",
            "ConfirmSaveDoc",
            "ConfirmScanMode",
            // 5
            "ConfirmExitLF",
            "ConfirmInsertBeforePage",
            "ConfirmDeleteEmptyDoc",
            "ConfirmRecycleEntries",
            "ConfirmAskToCreateFolderOnImport",
            // 10
            "ConfirmNoLocationsForRange",
            "ConfirmWarnVersionNoSave",
            "ConfirmNoLocationsForRange",
            "ConfirmDeleteSignature",
            "ConfirmBadAttachChecksum",
            // 15
            "ConfirmBadImageExportChecksum",
            "ConfirmBadImageDisplayChecksum",
            "ConfirmBadEdocExportChecksum",
            "ConfirmBadFolderExportChecksum",
            "ConfirmBadEmailChecksum",
            // 20
            "DeleteCounterSignedSignature",
            "WarnVersionDeleteNoSave",
            "WarnVersionRevertNoSave",
            "WarnVersionStartTracking"
        };

        /// <summary>
        /// This array represents the corresponding user attribute key to the supportedConfirmTypes.
        /// </summary>
        public readonly string[] supportedUserAttributeKeys = new string[] {
            // 0
            "ConfirmAnnotDelete",
            "ConfirmMoveCopy",
            "ConfirmPageDelete",
            "ConfirmSaveDocument",
            "ConfirmScanMode",
            // 5
            "ConfirmExitLF",
            "InsertBeforePage",
            "DeleteEmptyDoc",
            "RecycleEntries",
            "AskToCreateFolderOnImport",
            // 10
            "NoLocationsForRange",
            "WarnVersionNoSave",
            "NoLocationsForRange",
            "DeleteSignature",
            "IgnoreBadAttachChecksum",
            // 15
            "IgnoreBadImageExportChecksum",
            "IgnoreBadImageDisplayChecksum",
            "IgnoreBadEdocExportChecksum",
            "IgnoreBadFolderExportChecksum",
            "IgnoreBadEmailChecksum",
            // 20
            "DeleteCounterSignedSignature",
            "WarnVersionDeleteNoSave",
            "WarnVersionRevertNoSave",
            "WarnVersionStartTracking"
        };

        /// <summary>
        /// This array represents where a dialog is to be a yes/no/cancel or yes/no dialog.
        /// </summary>
        public readonly bool[] isYesNoCancel = new bool[]{
            // 0
            true,
            true,
            true,
            true,
            true,
            // 5
            true,
            true,
            true,
            true,
            true,
            // 10
            false,
            false,
            false,
            true,
            true,
            // 15
            true,
            true,
            true,
            true,
            true,
            // 20
            true,
            true,
            true,
            true
        };

        /// <summary>
        /// Keys that should not show the "don't show this again" checkbox.
        /// </summary>
        public readonly string[] hideDoNotShowAgainKeys = new string[]{
            "CONFIRM_BAD_ATTACH_CHECKSUM",
            "CONFIRM_BAD_IMAGE_EXPORT_CHECKSUM",
            "CONFIRM_BAD_IMAGE_DISPLAY_CHECKSUM",
            "CONFIRM_BAD_EDOC_EXPORT_CHECKSUM",
            "CONFIRM_BAD_FOLDER_EXPORT_CHECKSUM",
            "CONFIRM_BAD_EMAIL_CHECKSUM"
        };

        /// <summary>
        /// Filled by OnLoad from supportedUserAttributeKeys at the matched index; it stays empty
        /// when the confirm type is absent or unknown.
        /// </summary>
        private string _supportedUserAttributeKey = string.Empty;

        /// <summary>
        /// HTML-encoded "r" query value, set in OnLoad.
        /// </summary>
        private string _repository = string.Empty;

        /// <summary>
        /// HTML-encoded "c" query value, set in OnLoad and compared against supportedConfirmTypes.
        /// </summary>
        private string _confirmType = string.Empty;

        public string SupportedUserAttributeKey
        {
            get
            {
                return this._supportedUserAttributeKey;
            }
        }

        public string Repository
        {
            get
            {
                return this._repository;
            }
        }

        public string ConfirmType
        {
            get
            {
                return this._confirmType;
            }
        }

        /// <summary>
        /// Called when the page is first loaded.  Used to set up the buttons, the message
        /// and the "don't show this again" checkbox of the dialog.
        /// </summary>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            // Yes and OK call the same client function, so an OK-only dialog answers the same way
            // as Yes.
            base.YesFunc = "YesClick";
            base.NoFunc = "NoClick";
            base.OKFunc = "YesClick";
            base.ShowButtons = true;
            
            // Any non-empty "hc" value hides Cancel; the value itself is not examined.
            if (!String.IsNullOrEmpty(Request.QueryString["hc"]))
            {
                base.ShowCancel = false;
            }

            // Both values are HTML-encoded before use. The confirm type constants hold only
            // capitals and underscores, so encoding leaves a valid type unchanged, and any other
            // type finds no match below.
            this._confirmType = Server.HtmlEncode(Request.QueryString["c"]);
            this._repository = Server.HtmlEncode(Request.QueryString["r"]);
            // The dialog starts as yes/no/cancel. A non-empty "ok", or a matching type whose
            // isYesNoCancel entry is false, turns it into an OK-only dialog with Cancel hidden.
            this.IsYesNoCancel = true;
            
            if (!String.IsNullOrEmpty(Request.QueryString["ok"]))
            {
                this.IsYesNoCancel = false;
                this.ShowOK = true;
                this.ShowCancel = false;
                this.ShowButtons = true;
            }

            // Determine if this message should be a yes/no or yes/no/cancel message
            for (int i = 0; i < supportedConfirmTypes.Length; i++)
            {
                // The loop has no break, but the 24 confirm types are distinct, so at most one
                // index matches. For example, "CONFIRM_NO_LOC_FOR_RANGE" is index 10: it gives
                // user attribute key "NoLocationsForRange" and, because isYesNoCancel[10] is
                // false, an OK-only dialog.
                if (String.Equals(this._confirmType, supportedConfirmTypes[i]))
                {
                    this._supportedUserAttributeKey = supportedUserAttributeKeys[i];

                    // Reset all states
                    if (!isYesNoCancel[i])
                    {
                        this.IsYesNoCancel = false;
                        this.ShowOK = true;
                        this.ShowCancel = false;
                        this.ShowButtons = true;
                    }
                }
            }

            // Hide the checkbox for applicable confirm types
            if (hideDoNotShowAgainKeys.Contains(_confirmType))
            {
                // The checkbox is hidden by style rather than by Visible, so it is still rendered;
                // setting Visible to true further down does not undo this.
                cbDoNotDisplayAgain.Style[HtmlTextWriterStyle.Display] = "none";
                cbDoNotDisplayAgain.Style[HtmlTextWriterStyle.Visibility] = "hidden";
            }

            // Message precedence is "fm" first, then "d" as a string-table key, then "dwhtml" as a
            // string-table key whose text is kept as HTML, and last "dhtml" taken from the query
            // and encoded.
            if (String.IsNullOrEmpty(Request.QueryString["fm"]))
            {
                if (!String.IsNullOrEmpty(Request.QueryString["d"]))
                {
                    DESCRIPTION.InnerHtml = Server.HtmlEncode(StringTable.GetString(Request.QueryString["d"]));
                }
                else if (!String.IsNullOrEmpty(Request.QueryString["dwhtml"]))
                {
                    // Used when there is html in the message
                    DESCRIPTION.InnerHtml = StringTable.GetString(Request.QueryString["dwhtml"]);
                    // The plain "<a>" tags in the text are turned into links only when "action" is
                    // present.
                    if(!String.IsNullOrEmpty(Request.QueryString["action"]))
                    {
                        // Every bare "<a>" becomes a link that sets the dialog result to 'action'
                        // and closes the dialog; anchor tags that already carry attributes do not
                        // match and are left as they are.
                        DESCRIPTION.InnerHtml = DESCRIPTION.InnerHtml.Replace("<a>", "<a href='javascript:void();' onclick=\"waWindow.myDialog4.set_result({ value : 'action' });waWindow.myDialog4.Close();\">");
                    }
                }
                else
                {
                    DESCRIPTION.InnerHtml = Server.HtmlEncode(Request.QueryString["dhtml"]);
                }
            }
            else
            {
                // Without "resolveIdForMessage", the "fm" text is shown as given, encoded.
                if(String.IsNullOrEmpty(Request.QueryString["resolveIdForMessage"]))
                {
                    DESCRIPTION.InnerHtml = Server.HtmlEncode(Request.QueryString["fm"]);
                }
                else
                {
                    // Resolve the entry id into entry name
                    int entryId = int.Parse(Request.QueryString["resolveIdForMessage"]);
                    // The int.Parse above throws a FormatException when the id is not an integer.
                    // The repository is found through the current session's connection manager
                    // using the raw, unencoded "r" value.
                    WebAccessMobileSession sessionobj = WebAccessMobileSession.GetSessionObject(System.Web.HttpContext.Current.Session);
                    Obnevio.WebAccessMobileCommon.Connection.WAMRepository repo =
                        sessionobj.ConnectionManager.GetRepositoryByName(Request.QueryString["r"], false, "", "");
                    // The options passed request a cached entry and the following of shortcuts.
                    Obnevio.RepositoryAccess.EntryInfo entry = repo.OpenEntries.GetEntry(entryId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                    // The entry name fills "{0}" in "fm" before encoding; for example, fm "Delete
                    // {0}?" with the name "Invoices" gives "Delete Invoices?". A malformed format
                    // string makes string.Format throw.
                    DESCRIPTION.InnerHtml = Server.HtmlEncode(string.Format(Request.QueryString["fm"], entry.Name));
                }
            }

            // The title is always a string-table key taken from "t", never raw text.
            Title.Text = Server.HtmlEncode(StringTable.GetString(Request.QueryString["t"]));

            // Show the "Do you want to stop displaying this dialog" checkbox when a confirm type is given
            if(!String.IsNullOrEmpty(this._confirmType))
            {
                // Visible is set only here, so with no confirm type the checkbox keeps its setting
                // from the markup.
                cbDoNotDisplayAgain.Visible = true;
                cbDoNotDisplayAgain.Text = StringTable.GetString("DO_NOT_SHOW_DIALOG_AGAIN");
                if (String.IsNullOrEmpty(HelpFile))
                {
                    // A default help page is filled in only when none is set already.
                    HelpFile = Obnevio.WebAccessMobileConfig.Configuration.Instance.GetHelpUrl("#Settings%20Prompts%20General.htm");
                }
            }
            
            // The base handler is called last, after every flag, text and help setting above is in
            // place.
            base.OnLoad(e);
        }

        /// <summary>
        /// Gets the settings key.
        /// </summary>
        /// <returns>The settings key.</returns>
        public string GetSettingsKey()
        {
            // Reads the raw, unencoded "c" value, unlike OnLoad, and maps it through the same
            // index to supportedClientSettingsKeys. For example, "CONFIRM_CREATE_NEW_FOLDER" at
            // index 9 returns "ConfirmAskToCreateFolderOnImport".
            string confirmType = Request.QueryString["c"];

            for (int i = 0; i < supportedConfirmTypes.Length; i++)
            {
                if (String.Equals(confirmType, supportedConfirmTypes[i]))
                {
                    return supportedClientSettingsKeys[i];
                }
            }

            // This shouldn't happen, but just in case
            return "DummySetting";
        }
    }
}
