using System;
using System.Text;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using Obnevio.RepositoryAccess;
using System.Text.RegularExpressions;
using System.Web;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// JSON Class for the TrusteeList LF Control
    /// </summary>
    public class TrusteeListCallbackRet
    {
        /// <summary>
        /// The index into all the trustees where the trusteeListItems returned start
        /// </summary>
        public int start;
        /// <summary>
        /// The total number of trustees that match a query
        /// </summary>
        public int total;
        /// <summary>
        /// The number of trustees in trusteeListItems
        /// </summary>
        public int count;
        /// <summary>
        /// the query searchID
        /// </summary>
        public int searchId;
        /// <summary>
        /// The returned trustee list
        /// </summary>
        public TrusteeListItem[] trusteeListItems;
    }

    /// <summary>
    /// TrusteeListItem class, containing information about a trustee that is eapsy serializable with JSON
    /// </summary>
    public class TrusteeListItem : IComparable
    {
        /// <summary>
        /// the display name of the trustee
        /// </summary>
        public readonly string DisplayName;
        /// <summary>
        /// the trusteeID of a trustee
        /// </summary>
        public readonly string TrusteeID;
        /// <summary>
        /// the trustee type of a trustee
        /// </summary>
        public readonly TrusteeListItemType TrusteeType;
        /// <summary>
        /// is the trustee a user or group
        /// </summary>
        public readonly bool IsUser;

        /// <summary>
        /// if the trustee is disabled (if trustee is not a user returns false)
        /// </summary>
        public readonly bool IsDisabled;
     

        /// <summary>
        /// a value used for comparing trustees (they are equal if these values alone are equal)
        /// </summary>
        public int KeyValue { get { return string.Format("{0}_{1}_{2}_{3}", this.DisplayName,
                                                    this.TrusteeType.ToString(),
                                                    this.IsUser.ToString(), 
                                                    this.IsDisabled.ToString()).GetHashCode(); } }


        /// <summary>
        /// TrusteeListItem constructor
        /// </summary>
        /// <param name="inDisplayName">the display name</param>
        /// <param name="inTrusteeID">the trustee ID</param>
        /// <param name="inTrusteeType">the trustee type</param>
        /// <param name="inIsUser">whether the trustee is a user</param>
        /// <param name="inIsDisabled">whether the trustee is disable if applicable</param>
        public TrusteeListItem(string inDisplayName, string inTrusteeID, TrusteeListItemType inTrusteeType, bool inIsUser, bool inIsDisabled)
        {
            // IsDisabled is assigned from the caller's value.
            this.DisplayName = inDisplayName;
            this.TrusteeID = inTrusteeID;
            this.TrusteeType = inTrusteeType;
            this.IsUser = inIsUser;
            this.IsDisabled = inIsDisabled;
        }

        #region IComparable Members

        /// <summary>
        /// See IComparable
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public int CompareTo(object other)
        {
            // Ordering ignores every character outside A-Z, a-z and 0-9, so "O'Brien" and "OBrien"
            // compare equal. The remaining letters are compared with the culture-sensitive string
            // comparison.
            if (other is TrusteeListItem)
            {
                TrusteeListItem otherTrustee = (TrusteeListItem)other;
                string thisDisplayNameStripped = System.Text.RegularExpressions.Regex.Replace(this.DisplayName, @"[^A-Za-z0-9]", "");
                string otherDisplayNameStripped = System.Text.RegularExpressions.Regex.Replace(otherTrustee.DisplayName, @"[^A-Za-z0-9]", "");
                return thisDisplayNameStripped.CompareTo(otherDisplayNameStripped);
            }
            else
            {
                // Comparing against null or any other type throws instead of returning a value.
                throw new ArgumentException(StringTable.GetString("OBJECT_IS_NOT_A_TRUSTEELISTITEM"));
            }
        }

        #endregion
    }

    /// <summary>
    /// Asp.NET TrusteeList LF Control
    /// </summary>
    [DefaultProperty("Text")]
    [ToolboxData("<{0}:TrusteeListControl runat=server></{0}:TrusteeListControl>")]
    public class TrusteeListControl : WebControl, INamingContainer
    {
        /// <summary>
        /// the IconPath
        /// </summary>
        protected static string _iconPath = "../TrusteeIcon.aspx";

        // for now, results returned by the search endpoint should filter out users "WFUSER$" and "FTSUSER$", if any.
        protected static string[] filteredUsers = new string[] { "FTSUSER$", "WFUSER$" };

        /// <summary>
        /// Child controls render in the order they are added in the constructor: the container
        /// first, then the script loader.
        /// </summary>
        protected Panel m_containerDiv;
        protected LiteralControl m_scriptLoader;

        protected string m_callbackFunc;

        /// <summary>
        /// LF Property, RepositoryName of the TrusteeListControl
        /// </summary>
        [
        Bindable(true),
        Category("Appearance"),
        DefaultValue(""),
        Localizable(true)
        ]
        public string RepositoryName
        {
            get
            {
                // Each property reads ViewState and falls back to its default when unset, so
                // values persist across postbacks.
                String s = (String)ViewState["RepositoryName"];
                return ((s == null) ? String.Empty : s);
            }

            set
            {
                ViewState["RepositoryName"] = value;
            }
        }

        /// <summary>
        /// LF Property, The IconPath of the TrusteeListControl
        /// </summary>
        [
        Bindable(true),
        Category("Appearance"),
        DefaultValue(""),
        Localizable(true)
        ]
        public string IconPath
        {
            get
            {
                String s = (String)ViewState["IconPath"];
                return ((s == null) ? String.Empty : s);
            }

            set
            {
                ViewState["IconPath"] = value;
            }
        }

        /// <summary>
        /// LF Property, should the TrusteeListControl automatically load javascript (set to false if you wish to control the loading yourself)
        /// </summary>
        [
        Bindable(true),
        Category("Data"),
        DefaultValue(true),
        Localizable(true)
        ]
        public bool AutoLoadJavascript
        {
            get
            {
                // The ViewState key differs from the property name; renaming the key would drop
                // values already saved in view state.
                return ViewState["SelfLoadJavascript"] == null ? true : (bool)ViewState["SelfLoadJavascript"];
            }
            set
            {
                ViewState["SelfLoadJavascript"] = value;
            }
        }

        /// <summary>
        /// LF Property, The location (either relative or absolute) of the js-src folder
        /// </summary>
        [
        Bindable(true),
        Category("Data"),
        DefaultValue("js-src"),
        Localizable(true)
        ]
        public string JavascriptSource
        {
            get
            {
                String s = (String)ViewState["JavascriptSource"];
                return ((s == null) ? "js-src" : s);
            }

            set
            {
                ViewState["JavascriptSource"] = value;
            }
        }

        /// <summary>
        /// LF Property, script appended to the client initialize function
        /// </summary>
        [
        Bindable(true),
        Category("Behavior"),
        DefaultValue(""),
        Localizable(true)
        ]
        public string ClientOnInitialize
        {
            get
            {
                String s = (String)ViewState["ClientOnInitialize"];
                return ((s == null) ? "" : s);
            }

            set
            {
                ViewState["ClientOnInitialize"] = value;
            }
        }

        /// <summary>
        /// LF Property, Allow the user to select multiple trustees
        /// </summary>
        [
        Bindable(true),
        Category("Behavior"),
        DefaultValue(true),
        Localizable(true)
        ]
        public bool AllowMultiSelect
        {
            get
            {
                Object o = ViewState["AllowMultiSelect"];
                return (o == null || (bool)o);
            }
            set
            {
                ViewState["AllowMultiSelect"] = value;
            }
        }

        /// <summary>
        /// TrusteeListControl contstructor
        /// </summary>
        public TrusteeListControl()
        {
            m_containerDiv = new Panel();
            m_containerDiv.CssClass = "TrusteeListClass";
            m_containerDiv.ID = "container";
            this.Controls.Add(m_containerDiv);
            m_scriptLoader = new LiteralControl();
            this.Controls.Add(m_scriptLoader);
        }

        /// <summary>
        /// Get the content of the initialize JavaScript method to initialize this LF Control
        /// </summary>
        /// <returns></returns>
        public string GetInitializeScript()
        {
            // m_callbackFunc must be filled before it is spliced into the script below.
            LoadCallbackFunc();
            StringBuilder initializeScript = new StringBuilder();
            // ClientID is used directly as a JavaScript function and property name, and IconPath
            // and RepositoryName are placed inside single-quoted JS strings.
            initializeScript.Append("function Initialize_" + this.ClientID + "() {");
            initializeScript.Append("var " + this.ClientID + "_callbackFunc = function(args, callbackReturn, context, callbackError) { " + m_callbackFunc + " };");
            initializeScript.AppendFormat("waWindow.{0} = new LF.TrusteeListGrid('{0}_grid', dojo.byId('{1}'), '{2}', {0}_callbackFunc, {3});",
                this.ClientID, m_containerDiv.ClientID, this.IconPath, this.AllowMultiSelect ? "true" : "false");
            initializeScript.AppendFormat("waWindow.{0}.initialize('{1}');", this.ClientID, this.RepositoryName);
            // The custom script runs inside the initializer, after the grid's initialize call.
            if (this.ClientOnInitialize.Length > 0)
            {
                initializeScript.Append(this.ClientOnInitialize);
            }
            initializeScript.Append("}");
            initializeScript.Append("dojo.addOnLoad(Initialize_" + this.ClientID + ");");
            
            return initializeScript.ToString();
        }

        /// <summary>
        /// Loads the bridge function call back to the callback function
        /// </summary>
        protected void LoadCallbackFunc()
        {
            if (m_callbackFunc == null)
            {
                m_callbackFunc = @"LF.TrusteeListGrid.prototype.callback_bridgeFunc.apply(this, arguments);";
            }
        }

        /// <summary>
        /// OnLoad is called when the TrusteeListControls loads
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            string fileExtension = ".js";
            string dojoFile;
            string dataGridFile = fileExtension;
            string script;
            dojoFile = "dojo.js";


            base.OnLoad(e);

            if (this.AutoLoadJavascript)
            {
                StringBuilder s = new StringBuilder();
                // JavascriptSource is joined to "dojo/" with no separator, so it needs its own
                // trailing slash; for example, "js-src/" gives "js-src/dojo/dojo.js".
                s.AppendFormat(@"<script type='text/javascript' src='{0}dojo/{1}' djConfig='parseOnLoad: true'></script>", this.JavascriptSource, dojoFile);
                s.AppendFormat(@"<script type='text/javascript' src='{0}comp/trusteelistcontrol{1}'></script>", this.JavascriptSource, dataGridFile);
                m_scriptLoader.Text = s.ToString();
            }
            else
            {
                m_scriptLoader.Text = "";
            }

            ClientScriptManager scriptManager = this.Page.ClientScript;

            script = GetInitializeScript();
            // The key includes ClientID, so each control on a page registers its own initializer
            // once. The final argument wraps the script in script tags.
            scriptManager.RegisterStartupScript(this.GetType(), this.ClientID + "Initialize", script, true);
        }

        /// <summary>
        /// Render all the contents of the TrusteeListControl
        /// </summary>
        /// <param name="output"></param>
        protected override void RenderContents(HtmlTextWriter output)
        {
            if (Height != null)
            {
                m_containerDiv.Height = Height;
            }
            if (Width != null)
            {
                m_containerDiv.Width = Width;
            }
            // Renders the children in collection order, so the container div comes before the
            // script loader.
            foreach (object control in Controls)
            {
                ((Control)control).RenderControl(output);
            }
        }

        /// <summary>
        /// removes problem characters from string
        /// </summary>
        /// <param name="input"> input string</param>
        /// <returns> processed string</returns>
        private string sanitizeSearchString(string input)
        {
            // remove <, >, or '
            return input.Replace("<", "").Replace(">", "").Replace("'", "");
        }
    }
}
