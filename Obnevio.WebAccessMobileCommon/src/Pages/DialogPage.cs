/*
 * Builds the server side of a dialog page that runs inside a frame. OnLoad picks a dialog id from
 * the query string, and UpdateInitializeScript turns the page's button labels, callbacks,
 * visibility flags and result value into a script block that drives the dialog object on waWindow.
 * The properties only hold values, and InitializeScript is rebuilt only when
 * UpdateInitializeScript runs, so changes made after OnLoad need another call. Repository names
 * from the request are validated once and then cached in a static set shared by every request.
 * PATH_TO_WA_BASE works out the base path for static files, either as a relative path or as an
 * absolute URL.
 */
using System;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobileCommon.Pages
{
    /// <summary>
    /// Its OnLoad calls ExpiringPage.OnLoad first, so the no-cache headers are set before the
    /// dialog id is read.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Object")]
    public class DialogPage : ExpiringPage
    {
        protected string JS_SUFFIX = ".js";
        protected string DOJO_FILE = "dojo.js.ex.js";
        protected string DJCONFIG = "";
        /// <summary>
        /// Null until UpdateInitializeScript runs, which OnLoad does only when the request carries
        /// a dialog parameter.
        /// </summary>
        protected string InitializeScript;

        /// <summary>
        /// Buttons, Cancel and OK start visible, and each flag becomes a Show or Hide call in the
        /// generated script.
        /// </summary>
        private bool m_showCancel = true;
        private bool m_showButtons = true;
        private bool m_showOK = true;
        /// <summary>
        /// When false, the generated script sets document.body.scroll to 'no'. It has to be set
        /// before UpdateInitializeScript runs to have any effect.
        /// </summary>
        public bool AllowScrollbar = false;

        /// <summary>
        /// Does not depend on the dialog id. First it sets document.domain to the last two host
        /// labels, so a.b.c becomes b.c; one-label hosts are left as they are and errors are
        /// swallowed. Then it walks up the parent frames to the first one exposing waWindow, copies
        /// its waWindow and waDocument, and falls back to top when none is found.
        /// </summary>
        static protected string m_waWindowScript = "<script>(function() { try{var parts=window.location.hostname.split('.');if(parts.length > 1) { document.domain=parts.splice(parts.length-2,2).join('.');}}catch(err){}; })();(function(){var a=window;while(a!=a.parent){if(!!a.waWindow){waWindow=a.waWindow;waDocument=a.waDocument;break}a=a.parent;}if(typeof(waWindow)=='undefined'||!waWindow){waWindow=top}})();</script>";
        public static string WAWindowScript { get { return m_waWindowScript; } }

        private string m_DialogID;
        private string m_help;

        private string m_OKName;
        private string m_CancelName;
        private string m_ButtonWidth;

        private string m_YesName;
        private string m_NoName;

        private string m_okFunc;
        private string m_cancelFunc;
        private string m_yesFunc;
        private string m_noFunc;
        private string m_closeFunc;

        private bool m_hideCloseButton = false;
        private bool m_closed = false;

        /// <summary>
        /// At most one of these two is non-null at a time, because each setter clears the other.
        /// </summary>
        private string m_value;
        private string m_objvalue;

        private bool m_IsYesNoCancel = false;

        /// <summary>
        /// Process-wide cache of repository names that passed validation. It only grows, and every
        /// access goes through repoNameLock because HashSet is not thread-safe.
        /// </summary>
        private static HashSet<string> safeRepoNames = new HashSet<string>();
        private static object repoNameLock = new object();

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            string cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
            // DJCONFIG starts empty, so with culture en-US it becomes ",locale:'en-us'".
            DJCONFIG += $"{DJCONFIG},locale:'{cultureName.ToLower()}'";

            // Without a dialog parameter, m_DialogID stays null and no script is built here.
            if (!String.IsNullOrEmpty(Request.QueryString["dialog"]))
            {
                string id = Request.QueryString["dialog"];
                // The match ignores case, so "MYDIALOG2" is accepted. Any other value, such as
                // "other", becomes INVALID_DIALOG, giving waWindow.INVALID_DIALOG.
                if (!string.Equals(id, "myDialog", StringComparison.InvariantCultureIgnoreCase)
                    && !string.Equals(id, "myDialog2", StringComparison.InvariantCultureIgnoreCase)
                    && !string.Equals(id, "myDialog3", StringComparison.InvariantCultureIgnoreCase)
                    && !string.Equals(id, "myDialog4", StringComparison.InvariantCultureIgnoreCase))
                {
                    id = "INVALID_DIALOG";
                }
                // The id is used in the generated script and in the error transfer. A valid
                // request yields, for example, waWindow.myDialog.
                m_DialogID = "waWindow." + System.Web.HttpUtility.HtmlEncode(id);
                // Uses whatever properties are set at this point. Derived pages that change them
                // later must call UpdateInitializeScript again.
                UpdateInitializeScript();
            }

            // Derived pages can override the property to skip the check.
            if (this.RequiresRepoValidation)
            {
                ValidateRepository();
            }
        }

        protected virtual bool RequiresRepoValidation
        {
            get { return true; }
        }

        private void ValidateRepository()
        {
            // Request[...] searches the query string, form, cookies and server variables. An
            // absent or empty value skips validation.
            string repoName = Request["r"];

            if (!string.IsNullOrEmpty(repoName))
            {
                bool repoValidated = false;
                // The lock is not held during validation, so two requests with the same new name
                // may both validate it; the second Add is then a no-op.
                lock (repoNameLock)
                {
                    repoValidated = safeRepoNames.Contains(repoName);
                }
                if (!repoValidated)
                {
                    // The name is added only after this call returns. A call that throws leaves
                    // the name uncached, so it is validated again on the next request.
                    Configuration.Instance.GetConfiguration().ValidateRepository(repoName);
                    lock (repoNameLock)
                    {
                        safeRepoNames.Add(repoName);
                    }
                }
            }
        }

        protected override void OnError(EventArgs e)
        {
            // With custom errors off, nothing happens here and base.OnError is not called.
            // DialogID is passed so the error dialog targets the same frame; it is null when no
            // dialog parameter was given.
            if (this.Context.IsCustomErrorEnabled)
                Server.Transfer("~/ErrorDialog.aspx?dialog=" + DialogID);
        }


        public void UpdateInitializeScript()
        {
            StringBuilder sb = new StringBuilder();

            // Handle some IE7 specific nuances

            sb.AppendLine("<!--[if IE 7]><style>form { overflow:hidden; }</style><![endif]-->");

            sb.AppendLine("<script>");
            if (!AllowScrollbar)
                sb.AppendLine("document.body.scroll = 'no';");
            // ObjectValueToSet goes into the script as a raw expression, while ValueToSet is
            // wrapped in double quotes.
            if (ObjectValueToSet != null)
                sb.AppendLine(m_DialogID + ".set_result(" + ObjectValueToSet + ");");
            else if (ValueToSet != null)
                sb.AppendLine(m_DialogID + ".set_result(\"" + ValueToSet + "\");");

            // A closed dialog gets only the result and the Close call; none of the button setup
            // below is emitted.
            if (Closed)
            {
                sb.AppendLine(m_DialogID + ".Close();");
            }
            else
            {
                sb.AppendLine(m_DialogID + ".OKButton.disabled = false;");
                sb.AppendLine(m_DialogID + ".YesButton.disabled = false;");
                sb.AppendLine(m_DialogID + ".NoButton.disabled = false;");
                sb.AppendLine(m_DialogID + ".set_title(document.title);");
                // The help file goes inside single quotes, and the button names below go inside
                // double quotes.
                sb.AppendLine(m_DialogID + ".set_help('" + HelpFile + "');");
                sb.AppendLine(m_DialogID + ".set_YesName(\"" + YesName + "\");");
                sb.AppendLine(m_DialogID + ".set_NoName(\"" + NoName + "\");");
                sb.AppendLine(m_DialogID + ".set_OKName(\"" + OKName + "\");");
                sb.AppendLine(m_DialogID + ".set_CancelName(\"" + CancelName + "\");");
                // An empty width writes an empty inline width, which removes any width set by an
                // earlier script.
                if (!string.IsNullOrEmpty(ButtonWidth))
                {
                    sb.AppendLine(m_DialogID + ".OKButton.style.width=\"" + ButtonWidth + "\";");
                    sb.AppendLine(m_DialogID + ".YesButton.style.width=\"" + ButtonWidth + "\";");
                    sb.AppendLine(m_DialogID + ".NoButton.style.width=\"" + ButtonWidth + "\";");
                    sb.AppendLine(m_DialogID + ".CancelButton.style.width=\"" + ButtonWidth + "\";");
                }
                else
                {
                    sb.AppendLine(m_DialogID + ".OKButton.style.width=\"\";");
                    sb.AppendLine(m_DialogID + ".YesButton.style.width=\"\";");
                    sb.AppendLine(m_DialogID + ".NoButton.style.width=\"\";");
                    sb.AppendLine(m_DialogID + ".CancelButton.style.width=\"\";");
                }
                // Each Func property yields the literal null when unset, so these assignments stay
                // valid script. A value that is set is emitted as written, for example a function
                // name.
                sb.AppendLine(m_DialogID + ".onclickOK = " + OKFunc + ";");
                sb.AppendLine(m_DialogID + ".onclickYes = " + YesFunc + ";");
                sb.AppendLine(m_DialogID + ".onclickNo = " + NoFunc + ";");
                sb.AppendLine(m_DialogID + ".onclickCancel = " + CancelFunc + ";");
                sb.AppendLine(m_DialogID + ".onclickClose = " + CloseFunc + ";");
                if (ShowButtons)
                    sb.AppendLine(m_DialogID + ".ShowButtons();");
                else
                    sb.AppendLine(m_DialogID + ".HideButtons();");
                if (ShowCancel)
                    sb.AppendLine(m_DialogID + ".ShowCancel();");
                else
                    sb.AppendLine(m_DialogID + ".HideCancel();");
                // OK is hidden in Yes/No/Cancel mode even when ShowOK is true, because Yes is the
                // default button there.
                if (ShowOK && !IsYesNoCancel)
                    sb.AppendLine(m_DialogID + ".ShowOK();");
                else
                    sb.AppendLine(m_DialogID + ".HideOK();");
                if (!HideCloseButton)
                    sb.AppendLine(m_DialogID + ".ShowCloseX();");
                else
                    sb.AppendLine(m_DialogID + ".HideCloseX();");

                sb.AppendLine(m_DialogID + ".set_IsYesNoCancel( " + (IsYesNoCancel ? "true" : "false") + ");");

                string defaultButton = IsYesNoCancel ? "YesButton" : "OKButton";

                sb.AppendLine("function Page_SubmitOnEnter(evt)");
                sb.AppendLine("{");
                // charOrCode is dojo's normalized key, which may be a character string, and
                // keyCode is the raw code, so both the string and numeric forms of CR and LF are
                // checked. Ctrl+Alt+Enter is not handled.
                sb.AppendLine("    var code = evt.charOrCode || evt.keyCode || 0;");
                sb.AppendLine("    if ((code === '\\r' || code === '\\n' || code == 13 || code == 10) && !(evt.ctrlKey && evt.altKey))");
                sb.AppendLine("    {");
                sb.AppendLine("        var target = evt.target;");
                sb.AppendLine("        var type = target.type? target.type.toLowerCase() : '';");
                sb.AppendLine("        var nodeName = target.nodeName;");
                // Enter keeps its normal meaning in textareas, buttons, links and button, submit
                // or file inputs. Anywhere else it focuses and clicks the default button, unless
                // that button is disabled, and then stops the event.
                sb.AppendLine("        if ( !" + m_DialogID + "." + defaultButton + ".disabled     &&   nodeName != 'TEXTAREA' && nodeName != 'BUTTON' && nodeName != 'A' &&");
                sb.AppendLine("            (nodeName != 'INPUT' || (type != 'button' && type != 'submit' && type != 'file')))");
                sb.AppendLine("        {");
                sb.AppendLine("            try {");
                sb.AppendLine("                " + m_DialogID + "." + defaultButton + ".focus();");
                sb.AppendLine("            } catch(e) { }");
                sb.AppendLine("            try {");
                sb.AppendLine("                " + m_DialogID + "." + defaultButton + ".click();");
                sb.AppendLine("            } catch(e) { }");
                sb.AppendLine("            evt.stopPropagation();");
                sb.AppendLine("            evt.preventDefault();");
                sb.AppendLine("        }");
                sb.AppendLine("    }");
                sb.AppendLine("}");
                // IE is hooked on keydown and other browsers on keypress.
                sb.AppendLine("if(dojo.isIE) { dojo.connect(dojo.body(), \"onkeydown\", Page_SubmitOnEnter); } else { dojo.connect(dojo.body(), \"onkeypress\", Page_SubmitOnEnter); } ");
                // A tab index lets the body take focus, so key events reach the handler before the
                // user clicks anything.
                sb.AppendLine("document.body.tabIndex = 1;");
                sb.AppendLine("document.body.focus();");

                // Use .NET code to inform WA window when a callback finishes. This will then initiate the dojo event processing flow which depends on dojo being the driver for
                // interactions inside the iframe.
                sb.AppendLine("if(typeof(dojo) != 'undefined' && typeof(WebForm_ExecuteCallback) == 'function' && typeof(waWindow.ExecuteCallback2) == 'function' ) {");
                // dojo.connect with a null scope hooks the global WebForm_ExecuteCallback, so
                // waWindow.ExecuteCallback2 runs after each callback. This happens only when all
                // three are present.
                sb.AppendLine("    dojo.connect(null,'WebForm_ExecuteCallback',waWindow,'ExecuteCallback2');");
                sb.AppendLine("}");

                sb.AppendLine(m_DialogID + ".AdjustForWindowSize();");
            }
            sb.AppendLine("</script>");

            InitializeScript = sb.ToString();
        }

        /// <summary>
        /// Returns either a run of .. segments or an absolute base URL. The absolute form is used
        /// only when the request has an is parameter and a referrer on the same host, and only that
        /// branch stores its result in Session["StaticBaseUrl"].
        /// </summary>
        public string PATH_TO_WA_BASE
        {
            get
            {
                int base_index;
                /*
                 * Hack.  The base "path" can be entirely different based on theme and wa alt base.  Therefore, if we don't know where we are coming from,
                 * dont try to compute assuming that "this" file is in the right directory.  Just use the root directory of the current application.
                 */
                if (string.IsNullOrEmpty(Request.QueryString["is"]) || this.Request.UrlReferrer == null
                    || !string.Equals(this.Request.UrlReferrer.Host, this.Request.Url.Host, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: a page folder C:\app\Dialogs\Sub\ minus the application root
                    // C:\app\ leaves Dialogs\Sub\, which is 2 segments, giving "../..". At the
                    // application root the count is 0 and the result is an empty string.
                    base_index = Server.MapPath("./").Replace(Server.MapPath("~/"), "").Split("\\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Length;
                    var pathSegments = new List<string>(base_index);
                    for (int index = 0; index < base_index; index++)
                        pathSegments.Add("..");

                    return String.Join("/", pathSegments.ToArray());
                }
                else
                {
                    var referer = Request.UrlReferrer;
                    var segmentsOfReferer = referer.AbsolutePath.Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    var pathSegments = new List<string>();
                    for (int index = 0; index < segmentsOfReferer.Length; index++)
                    {
                        // Example: a referrer path /wa/theme/Dialogs/x.aspx keeps wa and theme,
                        // giving the scheme and authority followed by /wa/theme. The extension
                        // checks are case-sensitive substring tests, so .html also matches.
                        if (segmentsOfReferer[index].Contains(".aspx") ||
                            segmentsOfReferer[index].Contains(".htm") ||
                            string.Equals(segmentsOfReferer[index], "Dialogs", StringComparison.InvariantCultureIgnoreCase))
                            break;
                        else
                            pathSegments.Add(segmentsOfReferer[index]);
                    }
                    var result = referer.Scheme + "://" + referer.Authority + "/" + String.Join("/", pathSegments.ToArray());
                    Session["StaticBaseUrl"] = result;
                    return result;
                }
            }
        }

        /// <summary>
        /// Returns only the definition of a script function named setMaxLength_ plus fieldID. The
        /// caller must emit it and call it after the field exists. fieldID becomes part of a
        /// function name, so it has to be valid in a script identifier.
        /// </summary>
        protected string LimitTextFieldLength(string fieldID, int maxLength)
        {
            StringBuilder sb = new StringBuilder();

            // {{ and }} produce literal braces in AppendFormat.
            sb.AppendFormat("function setMaxLength_{0}() {{\n", fieldID);
            sb.AppendFormat("    var txtField = dojo.byId(\"{0}\");\n", fieldID);
            sb.AppendLine("    var checkNameLength = function(evt) {");
            // Keys without a charCode, such as arrows or backspace, and Ctrl combinations are
            // ignored.
            sb.AppendLine("        debugger;if (!(evt.charCode) || evt.ctrlKey) return;");
            sb.AppendLine();
            // The alert threshold is this fixed value in the script, while maxLength sets the
            // field attribute and the number in the message.
            sb.AppendLine("        var maxNameLength = 254;");
            sb.AppendLine("        var currentValue = new String(txtField.value);");
            sb.AppendLine("        if (currentValue.length >=  maxNameLength) {");
            // The message is formatted on the server and placed inside double quotes in the
            // script.
            var alertMessage = string.Format(StringTable.GetString("X_MAXIMUM_ALLOWED_LENGTH_IS_Y_FORMATTER"), StringTable.GetString("NOTE_PROMPT"), maxLength);
            sb.AppendFormat("            alert(\"{0}\");\n", alertMessage);
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine();
            sb.AppendFormat("    txtField.maxLength = {1};\n", fieldID, maxLength);
            sb.AppendFormat("    dojo.connect(txtField, \"onkeypress\", checkNameLength);\n", fieldID);
            sb.AppendLine("}");

            return sb.ToString();
        }

        public string GetString(string name)
        {
            return StringTable.GetString(name);
        }

        public string DialogID
        {
            get { return m_DialogID; }
            set { m_DialogID = value; }
        }

        public string HelpFile
        {
            get { return m_help; }
            set { m_help = value; }
        }

        public string OKName
        {
            // Only null falls back to the localized text. An empty string is kept and gives an
            // empty label, and the same holds for the other names.
            get { if (m_OKName != null) return m_OKName; else return StringTable.GetString("OK"); }
            set { m_OKName = value; }
        }

        public string CancelName
        {
            get { if (m_CancelName != null) return m_CancelName; else return StringTable.GetString("CANCEL"); }
            set { m_CancelName = value; }
        }

        public string ButtonWidth
        {
            get { return m_ButtonWidth; }
            set { m_ButtonWidth = value; }
        }


        public string YesName
        {
            get { if (m_YesName != null) return m_YesName; else return StringTable.GetString("YES"); }
            set { m_YesName = value; }
        }

        public string NoName
        {
            get { if (m_NoName != null) return m_NoName; else return StringTable.GetString("NO"); }
            set { m_NoName = value; }
        }



        public string OKFunc
        {
            // Null and empty both yield the script literal null, and the other Func properties
            // follow the same rule.
            get { if (String.IsNullOrEmpty(m_okFunc)) { return "null"; } else { return m_okFunc; } }
            set { m_okFunc = value; }
        }

        public string CancelFunc
        {
            get { if (String.IsNullOrEmpty(m_cancelFunc)) { return "null"; } else { return m_cancelFunc; } }
            set { m_cancelFunc = value; }
        }

        public string YesFunc
        {
            get { if (String.IsNullOrEmpty(m_yesFunc)) { return "null"; } else { return m_yesFunc; } }
            set { m_yesFunc = value; }
        }

        public string NoFunc
        {
            get { if (String.IsNullOrEmpty(m_noFunc)) { return "null"; } else { return m_noFunc; } }
            set { m_noFunc = value; }
        }

        public string CloseFunc
        {
            get { if (String.IsNullOrEmpty(m_closeFunc)) { return "null"; } else { return m_closeFunc; } }
            set { m_closeFunc = value; }
        }

        public bool ShowCancel
        {
            get { return m_showCancel; }
            set { m_showCancel = value; }
        }

        public bool ShowButtons
        {
            get { return m_showButtons; }
            set { m_showButtons = value; }
        }

        public bool HideCloseButton
        {
            get { return m_hideCloseButton; }
            set { m_hideCloseButton = value; }
        }

        public bool ShowOK
        {
            get { return m_showOK; }
            set { m_showOK = value; }
        }

        public bool Closed
        {
            get { return m_closed; }
            set { m_closed = value; }
        }

        public string ValueToSet
        {
            get { return m_value; }
            // Assigning a string result clears any object result; ObjectValueToSet does the
            // reverse.
            set { m_value = value; m_objvalue = null; }
        }

        public string ObjectValueToSet
        {
            get { return m_objvalue; }
            set { m_objvalue = value; m_value = null; }
        }


        public bool IsYesNoCancel
        {
            get { return m_IsYesNoCancel; }
            set { m_IsYesNoCancel = value; }
        }
    }
}
