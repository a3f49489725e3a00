/*
 * Reads and validates the app landing page section of the configuration through an XPath navigator
 * over its element. Enabled and ButtonStructure read child elements through ChildNode, which
 * appends any missing child with a default value, so reading can change the document.
 * ButtonStructure turns nested Button elements into a CustomizedButton tree, checking each button
 * and its file as it goes. validate runs that check, then the PreConfiguredSearch checks, then a
 * depth limit, and returns the first error message. GetSearchItems and GetPathFromButtonId answer
 * lookups, and GetPath resolves each button's Path against the directory of the configured web
 * access file.
 */
using Obnevio.WebAccessMobileConfig.Util;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
    /// <summary>
    /// Wraps the landing page element held in m_node; every child element and attribute below is
    /// read relative to it.
    /// </summary>
    public class AppLandingPageSettings : ConfigNode
    {
        public AppLandingPageSettings(XPathNavigator node) : base(node) { }

        /// <summary>
        /// Returns a navigator on the first child element with this name, first appending
        /// &lt;name&gt;defaultValue&lt;/name&gt; when there is none. A null default gives an empty
        /// element, because string.Format writes null as empty. It works on a clone so m_node keeps
        /// its position, and it returns null only if the appended child still can't be found.
        /// </summary>
        private XPathNavigator ChildNode(string name, string defaultValue)
        {
            XPathNavigator node = m_node.Clone();
            if (node.MoveToChild(name, ""))
            {
                return node;
            }
            else
            {
                node.AppendChild(string.Format("<{0}>{1}</{0}>", name, defaultValue));
                if (node.MoveToChild(name, ""))
                {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Reading this appends &lt;Enabled&gt;false&lt;/Enabled&gt; when the element is absent, so
        /// a missing setting counts as disabled and is also written into the document.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return ChildNode("Enabled", "false").ValueAsBoolean;
            }
            set
            {
                ChildNode("Enabled", "false").SetTypedValue(value);
            }
        }

        /// <summary>
        /// Get Preconfigured Search Items by given repo and search type
        /// </summary>
        public PreconfiguredSearch GetSearchItems(string repoName, string preconfiguredSearchType)
        {
            // Scans only direct children. Each PreConfiguredSearch whose Type and Repo attributes
            // both equal the arguments, compared ordinally and case-sensitively, is copied into
            // one result.
            XPathNodeIterator childs = m_node.Clone().SelectChildren(XPathNodeType.Element);
            // With no match the caller gets this empty object: Template, Radius and FieldList are
            // null, and ShowMap and ShowSearchMenu are false. When several elements match, each
            // writes into this same object, so later matches replace values that earlier ones set.
            PreconfiguredSearch preconfiguredSearch = new PreconfiguredSearch();
            while (childs.MoveNext())
            {
                XPathNavigator currentNode = childs.Current;
                if (currentNode.Name.Equals("PreConfiguredSearch")
                    && preconfiguredSearchType.Equals(currentNode.GetAttribute("Type", ""))
                    && repoName.Equals(currentNode.GetAttribute("Repo", "")))
                {
                    string templateName = currentNode.GetAttribute("Template", "");
                    if (!string.IsNullOrEmpty(templateName))
                    {
                        preconfiguredSearch.Template = new PreconfiguredSearchTemplate() { TemplateName = templateName };
                    }
                    // Radius stays null when the attribute is absent. A present but non-numeric
                    // value becomes 0, because TryParse sets its output to 0 on failure; for
                    // example, Radius="ten" gives 0.
                    string radius = currentNode.GetAttribute("Radius", "");
                    if (!string.IsNullOrEmpty(radius))
                    {
                        int radiusInt;
                        int.TryParse(radius, out radiusInt);
                        preconfiguredSearch.Radius = radiusInt;
                    }

                    // A missing or unparseable ShowMap leaves false, since TryParse yields false
                    // on failure; "True" and "true" both parse.
                    bool shouldShowMap;
                    bool.TryParse(currentNode.GetAttribute("ShowMap", ""), out shouldShowMap);
                    preconfiguredSearch.ShowMap = shouldShowMap;

                    bool shouldShowSearchMenu;
                    bool.TryParse( currentNode.GetAttribute("ShowSearchMenu", ""), out shouldShowSearchMenu );
                    preconfiguredSearch.ShowSearchMenu = shouldShowSearchMenu;

                    // Only Field children are collected, and their Name and Value are taken as
                    // written; the check that Name is present happens in
                    // validatePreconfiguredSearch.
                    XPathNodeIterator fieldChilds = currentNode.Clone().SelectChildren(XPathNodeType.Element);
                    List<PreconfiguredSearchField> fieldsList = new List<PreconfiguredSearchField>();
                    while (fieldChilds.MoveNext())
                    {
                        if (fieldChilds.Current.Name.Equals("Field"))
                        {
                            fieldsList.Add(new PreconfiguredSearchField()
                            {
                                FieldName = fieldChilds.Current.GetAttribute("Name", ""),
                                FieldValue = fieldChilds.Current.GetAttribute("Value", "")
                            });
                        }
                    }
                    // Fields belong to the template when one was named; otherwise they go into
                    // FieldList, so a consumer has to look in both places. An empty list leaves
                    // both untouched.
                    if (fieldsList.Count > 0)
                    {
                        if (preconfiguredSearch.Template != null)
                        {
                            preconfiguredSearch.Template.Fields = fieldsList;
                        }
                        else
                        {
                            preconfiguredSearch.FieldList = fieldsList;
                        }
                    }
                }
            }
            return preconfiguredSearch;
        }
        /// <summary>
        /// Checks every PreConfiguredSearch child and throws on the first problem, using a message
        /// from the resource table. The checks run in this order: field names, Repo, Type,
        /// template-or-fields, ShowMap, ShowSearchMenu, Radius.
        /// </summary>
        private void validatePreconfiguredSearch()
        {
            XPathNodeIterator childs = m_node.Clone().SelectChildren(XPathNodeType.Element);
            while (childs.MoveNext())
            {
                XPathNavigator currentNode = childs.Current;
                if (currentNode.Name.Equals("PreConfiguredSearch")) 
                {
                    string repoName = currentNode.GetAttribute("Repo", "");
                    string preconfiguredSearchType = currentNode.GetAttribute("Type", "");
                    string templateName = currentNode.GetAttribute("Template", "");
                    string shouldShowMap = currentNode.GetAttribute("ShowMap", "");
                    string shouldShowSearchMenu = currentNode.GetAttribute("ShowSearchMenu", "");
                    string radius = currentNode.GetAttribute("Radius", "");

                    XPathNodeIterator fieldChilds = currentNode.Clone().SelectChildren(XPathNodeType.Element);
                    List<PreconfiguredSearchField> fieldsList = new List<PreconfiguredSearchField>();
                    while (fieldChilds.MoveNext())
                    {
                        if (fieldChilds.Current.Name.Equals("Field"))
                        {
                            string fieldName = fieldChilds.Current.GetAttribute("Name", "");
                            // A Field with a missing or empty Name fails the whole section, even
                            // before the Repo and Type checks run.
                            if (!string.IsNullOrEmpty(fieldName))
                            {
                                fieldsList.Add(new PreconfiguredSearchField()
                                {
                                    FieldName = fieldName
                                });
                            } else
                            {
                                throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("PRECONFIGURED_SEARCH_FIELD_NAME_NOT_SPECIFIED")));
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(repoName))
                    {
                        throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("REPO_NOT_SET_FOR_PRECONFIGURED_SEARCH"));
                    }
                    if (string.IsNullOrEmpty(preconfiguredSearchType))
                    {
                        throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("TYPE_NOT_SET_FOR_PRECONFIGURED_SEARCH"), repoName));
                    }
                    // A search must name a Template or list at least one Field; either one alone
                    // is enough, so a Template attribute with no Field children passes.
                    if (string.IsNullOrEmpty(templateName) && fieldsList.Count == 0)
                    {
                        throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("TEMPLATE_OR_FIELDS_NOT_SET_FOR_PRECONFIGURED_SEARCH"), repoName));
                    }
                    // An absent ShowMap is accepted and later read as false. A present value must
                    // be parseable by bool.Parse, such as "true" or "FALSE", or the section fails.
                    if (!string.IsNullOrEmpty(shouldShowMap))
                    {
                        //validate shouldShowMap
                        try
                        {
                            bool.Parse(shouldShowMap);
                        }
                        catch (Exception)
                        {
                            throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("SHOWMAP_NOT_VALID"), repoName));
                        }
                    }
                    
                    // Same rule as ShowMap: absent is accepted, and present text must be a
                    // boolean.
                    if (!string.IsNullOrEmpty(shouldShowSearchMenu))
                    {
                        //validate shouldShowSearchMenu
                        try
                        {
                            bool.Parse(shouldShowSearchMenu);
                        }
                        catch (Exception)
                        {
                            throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("SHOWSEARCHMENU_NOT_VALID"), repoName));
                        }
                    }

                    // Only 1, 5 and 10 are allowed. A non-numeric value parses to 0 and is
                    // rejected too: Radius="abc" gives 0, which reaches the default branch and
                    // throws.
                    if (!string.IsNullOrEmpty(radius))
                    {
                        //validate radius
                        int radiusInt;
                        int.TryParse(radius, out radiusInt);
                        switch (radiusInt)
                        {
                            case 1:
                            case 5:
                            case 10:
                                break;
                            default:
                                throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("RADIUS_NOT_VALID"), repoName));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns an empty string when the section is disabled or valid; otherwise it returns the
        /// message of the first exception thrown by any check, so callers test for an empty result
        /// rather than catch. Checks run in order (button tree, preconfigured searches, button
        /// depth), so an earlier failure hides later ones.
        /// </summary>
        public string validate()
        {
            try
            {
                // If app landing page is false, we don't need to validate the rest of the config
                if (!Enabled)
                {
                    return "";
                }

                // Validate CustomizedButtons
                List<CustomizedButton> btnStructure = ButtonStructure;

                // validate PreconfiguredSearch
                validatePreconfiguredSearch();

                // If the depth of buttons is over 2, throw out exception
                if (GetButtonDepth(btnStructure) > 2)
                {
                    // Top-level buttons alone give depth 1 and a button holding buttons gives 2; a
                    // third nested level gives 3, which is rejected.
                    throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("CUSTOMIZED_BUTTON_DEPTH_INVALID"));
                }
                return "";
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        /// <summary>
        /// Returns 0 for null; otherwise it returns 1 plus the deepest nested ButtonList below any
        /// button in the list, and an empty list gives 1. Example for A holding B holding C: the
        /// list [C] gives 1, [B] gives 2 and [A] gives 3.
        /// </summary>
        private int GetButtonDepth(List<CustomizedButton> btnStructure)
        {
            if (btnStructure == null)
            {
                return 0;
            }
            else
            {
                int maxDepth = 1;
                foreach (var btn in btnStructure)
                {
                    if (btn.ButtonList != null)
                    {
                        maxDepth = Math.Max(GetButtonDepth(btn.ButtonList) + 1, maxDepth);
                    }
                }
                return maxDepth;
            }
        }

        /// <summary>
        /// Builds the button tree fresh on each read and throws instead of returning an empty list.
        /// A missing CustomizedButtons element is appended empty by ChildNode and then fails the
        /// count check.
        /// </summary>
        public List<CustomizedButton> ButtonStructure
        {
            get
            {
                XPathNavigator node = ChildNode("CustomizedButtons", null);
                List<CustomizedButton> btnList = new List<CustomizedButton>();
                if (node != null)
                {
                    XPathNodeIterator childs = node.SelectChildren(XPathNodeType.Element);
                    // Shared by reference through every parseButton call, so ids must be unique
                    // across the whole tree, not just among siblings.
                    List<string> internButtonIdList = new List<string>();
                    while (childs.MoveNext())
                    {
                        // Only Button children are parsed; other elements under CustomizedButtons
                        // are ignored.
                        if (childs.Current.Name.Equals("Button"))
                        {
                            btnList.Add(parseButton(childs.Current, ref internButtonIdList));
                        }
                    }
                }
                if (btnList.Count == 0)
                {
                    throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("NO_CUSTOMIZED_BUTTON"));
                }
                return btnList;
            }
        }

		/// <summary>
		/// Searches top-level Button elements in document order and returns the resolved file path
		/// of the first button, at any depth, whose Id equals id; it returns null when none
		/// matches. It reads the XML directly without parseButton's checks, so the raw Path text is
		/// used.
		/// </summary>
		public string GetPathFromButtonId(string id)
        {
            XPathNodeIterator childs = ChildNode("CustomizedButtons", null).SelectChildren(XPathNodeType.Element);
            while (childs.MoveNext())
            {
                if (childs.Current.Name.Equals("Button"))
                {
                    string path = FindInternalButtonPath(childs.Current, id);
                    if (path != null) 
                    {
                        return GetPath(path);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Convert a Navigator to Customized Button object.
        /// </summary>
        /// <param name="node">The navigator node contains the xml of Button.</param>
        /// <param name="internButtonIdList">The id list needs to check for uniqueness.</param>
        /// <returns>The customized button object</returns>
        private CustomizedButton parseButton(XPathNavigator node, ref List<string> internButtonIdList)
        {
            // Reads each child by element name; unknown elements are skipped, and a repeated Id,
            // SearchType, Path or Label keeps the last value. Nested Button children are parsed
            // recursively before this button's own checks, so the first error anywhere in the
            // subtree wins.
            XPathNodeIterator childs = node.Clone().SelectChildren(XPathNodeType.Element);
            CustomizedButton currButton = new CustomizedButton();
            string path = null;
            while (childs.MoveNext())
            {
                switch (childs.Current.Name)
                {
                    case "Id":
                        currButton.Id = childs.Current.Value;
                        break;
                    case "SearchType":
                        currButton.SearchType = childs.Current.Value;
                        break;
                    case "Button":
                        if (currButton.ButtonList == null)
                        {
                            currButton.ButtonList = new List<CustomizedButton>();
                        }
                        currButton.ButtonList.Add(parseButton(childs.Current, ref internButtonIdList));
                        break;
                    case "Path":
                        path = childs.Current.Value;
                        break;
                    case "Label":
                        currButton.Label = childs.Current.Value;
                        break;
                    default: break;
                }
            }
            // These checks run after all children are parsed, so a child enters the id list before
            // its parent. Example: a parent with Id "x" holding a child with Id "x" passes for the
            // child, then fails here as a duplicate for the parent.
            if (string.IsNullOrEmpty(currButton.Id))
            {
                throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("NO_CUSTOMIZED_BUTTON_ID"));
            }
            if (internButtonIdList.Contains(currButton.Id))
            {
                throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("DUPLICATED_CUSTOMIZED_BUTTON_ID"), currButton.Id));
            }
            // A button is either a leaf with SearchType or a group with nested buttons, never both
            // and never neither. ButtonList is non-null only when at least one Button child
            // exists.
            if (string.IsNullOrEmpty(currButton.SearchType) && currButton.ButtonList == null)
            {
                throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("NO_CUSTOMIZED_SEARCHTYPE_OR_BUTTONS_FOUND"), currButton.Id));
            }
            if (!string.IsNullOrEmpty(currButton.SearchType) && currButton.ButtonList != null)
            {
                throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("CUSTOMIZED_BUTTON_HAS_BOTH_SEARCHTYPE_AND_NESTED_BUTTONS"), currButton.Id));
            }
            // Every button needs a Path, groups included, and the file must exist after resolution
            // through GetPath; the error message shows the unresolved path.
            if (string.IsNullOrEmpty(path))
            {
                throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("NO_CUSTOMIZED_BUTTON_FILE_PATH"), currButton.Id));
            }
            if (!File.Exists(GetPath(path)))
            {
                throw new Exception(string.Format(WebAccessMobileResources.StringTable.GetErrorString("NO_FILE_FOUND_FOR_PATH"), path));
            }
            // The id is recorded only after all checks pass, so a failing button never enters the
            // list.
            internButtonIdList.Add(currButton.Id);
            return currButton;
        }

        /// <summary>
        /// Recursively find the internal path by button's id
        /// </summary>
        /// <param name="node"> current navigator node</param>
        /// <param name="id"> button id </param>
        /// <returns>Path if found the button by this id, otherwise <b>null</b></returns>
		private string FindInternalButtonPath(XPathNavigator node, string id)
        {
            // Depth-first search: a match in any nested Button returns at once, even if this
            // node's own Id also matches. For this node, Id and Path may appear in any order,
            // because the loop reads all children before deciding. A matching button without a
            // Path returns null, and the search then goes on with later siblings.
            XPathNodeIterator childs = node.Clone().SelectChildren(XPathNodeType.Element);
            string path = null;
            bool found = false;
            while (childs.MoveNext())
            {
                var name = childs.Current.Name;
                switch (name)
                {
                    case "Id":
                        if (id.Equals(childs.Current.Value))
                        {
                            found = true;
                        }
                        break;
                    case "Path":
                        path = childs.Current.Value;
                        break;
                    case "Button":
                        var childPath = FindInternalButtonPath(childs.Current, id);
                        if (childPath != null) return childPath;
                        break;
                    default: break;
                }
            }

            return found ? path : null;
        }

        /// <summary>
        /// Resolves a button path against the directory of the main configuration file. The
        /// ProgramData setting is used when its file exists; otherwise WebAccessConfigurationFile
        /// is used, made absolute against the application root when relative. Example: config
        /// C:\cfg\WebAccess.xml and path "buttons\a.html" give C:\cfg\buttons\a.html, while a
        /// rooted path is returned unchanged by Path.Combine.
        /// </summary>
        private string GetPath(string path)
        {
            string file = ConfigurationManager.AppSettings["WebAccessConfigurationFileProgramData"];
            if (!File.Exists(file))
            {
                file = ConfigurationManager.AppSettings["WebAccessConfigurationFile"];
                if (!Path.IsPathRooted(file))
                {
                    // Test if HttpContext.Current works
                    try
                    {
                        // HttpContext.Current is null outside a request, so the resulting
                        // exception sends this to HostingEnvironment.MapPath instead.
                        file = Path.Combine(HttpContext.Current.Server.MapPath("~"), file);
                    }
                    catch (Exception)
                    {
                        // Else, get path using Hosting.HostingEnvironment
                        file = Path.Combine(HostingEnvironment.MapPath("~"), file);
                    }
                }
            }
            return Path.Combine(Path.GetDirectoryName(file), path);
        }
    }

    /// <summary>
    /// The object of customized buttons
    /// </summary>
    public class CustomizedButton
    {
        /// <summary>
        /// Must be non-empty and unique across the whole button tree, as checked in parseButton.
        /// </summary>
        public string Id
        {
            set;
            get;
        }

        /// <summary>
        /// Set only on leaf buttons; parseButton rejects a button that has both this and
        /// ButtonList.
        /// </summary>
        public string SearchType
        {
            set;
            get;
        }

        public string Label
        {
            set;
            get;
        }

        /// <summary>
        /// Null for leaf buttons, and non-empty for group buttons.
        /// </summary>
        public List<CustomizedButton> ButtonList
        {
            set;
            get;
        }
    }

    /// <summary>
    /// The object of preconfigured search
    /// </summary>
    public class PreconfiguredSearch
    {
        /// <summary>
        /// Find items by template name
        /// </summary>
        public PreconfiguredSearchTemplate Template
        {
            // Null unless the element had a non-empty Template attribute; when set, the Field
            // children go into its Fields.
            set;
            get;
        }

        /// <summary>
        /// Show map after search
        /// </summary>
        public bool ShowMap
        {
            set;
            get;
        }

        /// <summary>
        /// Radius for search
        /// </summary>
        public int? Radius
        {
            // Null when the Radius attribute is absent and 0 when it is present but not a number;
            // validation accepts only 1, 5 or 10.
            set;
            get;
        }

        /// <summary>
        /// Item Name
        /// </summary>
        public List<PreconfiguredSearchField> FieldList
        {
            // Holds the Field children only when no Template was named; otherwise they go to
            // Template.Fields and this stays null.
            set;
            get;
        }

        /// <summary>
        /// Show search menu
        /// </summary>
        public bool ShowSearchMenu
        {
            set;
            get;
        }
    }

    /// <summary>
    /// Template and things inside the template
    /// </summary>
    public class PreconfiguredSearchTemplate
    {
        public string TemplateName
        {
            set;
            get;
        }

        /// <summary>
        /// Null unless at least one Field child was found.
        /// </summary>
        public List<PreconfiguredSearchField> Fields
        {
            set;
            get;
        }
    }

    /// <summary>
    /// Field Name and Value
    /// </summary>
    public class PreconfiguredSearchField
    {
        public string FieldName
        {
            set;
            get;
        }

        /// <summary>
        /// An empty string when the Value attribute is absent, since XPathNavigator.GetAttribute
        /// returns an empty string for a missing attribute.
        /// </summary>
        public string FieldValue
        {
            set;
            get;
        }
    }
}
