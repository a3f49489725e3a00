/*
 * Reads and writes a Liquid Platform settings element of an XML configuration through XPath
 * navigators. Each outer property finds or creates one child element (Server, Database,
 * Organizations, Accounts) and hands it to a small ConfigNode wrapper that reads or writes that
 * element's attributes. Every wrapper holds a clone of a navigator into the same live document, so
 * a write through any of them changes the document at once and later reads see it. Organizations
 * exposes a nested list in which each Organization element owns an optional TrusteeList of named
 * Trustee elements. Because the finders create whatever is missing, merely reading a property can
 * add an empty child element to the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
  /// <summary>
  /// Represents the Liquid Platform settings for this instance of Obnevio Web Access.
  /// </summary>
  public class LfdsSettings : ConfigNode
  {
    public LfdsSettings(XPathNavigator navigator) : base(navigator) { }

    /// <summary>
    /// STS url for Liquid Platform
    /// </summary>
    public string WebSTS
    {
      get
      {
        // Stored as the WebSTS attribute of the Server child, which is appended on first access if
        // absent.
        return GetServerNode().WebSTS;
      }
      set
      {
        GetServerNode().WebSTS = value;
      }
    }

    /// <summary>
    /// The server name based on the STS url
    /// </summary>
    public string ServerName
    {
      get
      {
        string webSTS = WebSTS;
        // A null or empty WebSTS is returned unchanged; any other value must be an absolute URI,
        // since the Uri constructor throws UriFormatException for a relative or malformed one, and
        // only its host part is returned.
        if (string.IsNullOrEmpty(webSTS))
        {
          return webSTS;
        }
        return new Uri(webSTS).Host;
      }
    }
    /// <summary>
    /// Determines if SSL is used
    /// </summary>
    public bool UseSsl
    {
      get
      {
        return GetServerNode().UseSsl;
      }
      set
      {
        GetServerNode().UseSsl = value;
      }
    }

    /// <summary>
    /// The default repository ID
    /// </summary>
    public string Database
    {
      get
      {
        // Stored as the Name attribute of the Database child element.
        return GetDatabaseNode().Name;
      }
      set
      {
        GetDatabaseNode().Name = value;
      }
    }

    /// <summary>
    /// The organization node in the WebAccess config
    /// </summary>
    public OrganizationListNode Organizations
    {
      get
      {
        // A new wrapper is built on each read, so callers never share navigator position with this
        // object.
        return GetOrganizations();
      }
      private set { }
    }

    /// <summary>
    /// Determines if the remember me feature is disabled
    /// </summary>
    public bool DisableRememberMe
    {
      get
      {
        return GetServerNode().DisableRememberMe;
      }
      set
      {
        GetServerNode().DisableRememberMe = value;
      }
    }

    /// <summary>
    /// Enable/Disable lf, windows and saml accounts or just one type of account
    /// </summary>
    public bool AllowAccounts
    {
      get
      {
        // Stored as the Allow attribute of the Accounts child; a missing or unparsable attribute
        // reads as false.
        return GetAccountsNode().Allow;
      }
      set
      {
        GetAccountsNode().Allow = value;
      }
    }

    /// <summary>
    /// Cloning keeps m_node on the settings element, so every lookup starts from the same place.
    /// The clone is then moved to the Server child, which is appended first when missing, so the
    /// returned wrapper always points at an existing Server element.
    /// </summary>
    private ServerNode GetServerNode()
    {
      XPathNavigator node = m_node.Clone();
      if (!node.MoveToChild("Server", string.Empty))
      {
        node.AppendChildElement(string.Empty, "Server", string.Empty, null);
        node.MoveToChild("Server", string.Empty);
      }
      return new ServerNode(node);
    }

    /// <summary>
    /// Same find-or-create pattern as GetServerNode, for the Database child.
    /// </summary>
    private DatabaseNode GetDatabaseNode()
    {
      XPathNavigator node = m_node.Clone();
      if (!node.MoveToChild("Database", string.Empty))
      {
        node.AppendChildElement(string.Empty, "Database", string.Empty, null);
        node.MoveToChild("Database", string.Empty);
      }
      return new DatabaseNode(node);
    }

    /// <summary>
    /// Same find-or-create pattern, for the Organizations child.
    /// </summary>
    private OrganizationListNode GetOrganizations()
    {
      XPathNavigator node = m_node.Clone();
      if (!node.MoveToChild("Organizations", string.Empty))
      {
        node.AppendChildElement(string.Empty, "Organizations", string.Empty, null);
        node.MoveToChild("Organizations", string.Empty);
      }
      return new OrganizationListNode(node);
    }

    /// <summary>
    /// Same find-or-create pattern, for the DomainList child.
    /// </summary>
    private DomainListNode GetDomainListNode()
    {
      XPathNavigator node = m_node.Clone();
      if (!node.MoveToChild("DomainList", string.Empty))
      {
        node.AppendChildElement(string.Empty, "DomainList", string.Empty, null);
        node.MoveToChild("DomainList", string.Empty);
      }
      return new DomainListNode(node);
    }

    /// <summary>
    /// Same find-or-create pattern, for the Accounts child.
    /// </summary>
    private AccountsNode GetAccountsNode()
    {
      XPathNavigator node = m_node.Clone();
      if (!node.MoveToChild("Accounts", string.Empty))
      {
        node.AppendChildElement(string.Empty, "Accounts", string.Empty, null);
        node.MoveToChild("Accounts", string.Empty);
      }
      return new AccountsNode(node);
    }


    /// <summary>
    /// Represents the Server child node of the LfdsSettings section in Web.config
    /// </summary>
    private class ServerNode : ConfigNode
    {
      public ServerNode(XPathNavigator navigator) : base(navigator) { }

      /// <summary>
      /// URL for Liquid Platform
      /// </summary>
      public string Url
      {
        get
        {
          return GetAttribute("Url");
        }
        set
        {
          SetAttribute("Url", value);
        }
      }

      /// <summary>
      /// STS url for Liquid Platform
      /// </summary>
      public string WebSTS
      {
        get
        {
          return GetAttribute("WebSTS");
        }
        set
        {
          SetAttribute("WebSTS", value);
        }
      }

      /// <summary>
      /// Determines if SSL is used
      /// </summary>
      public bool UseSsl
      {
        get
        {
          bool value;
          // TryParse accepts "True" or "False" in any case, which matches what the setter writes
          // with bool.ToString. Any other or missing value leaves value false, so UseSsl then
          // reads false.
          bool.TryParse(GetAttribute("UseSSL"), out value);
          return value;
        }
        set
        {
          SetAttribute("UseSSL", value.ToString());
        }
      }

      /// <summary>
      /// Determines if the remember me feature is disabled
      /// </summary>
      public bool DisableRememberMe
      {
        get
        {
          bool value;
          // As with UseSsl, text that does not parse yields false.
          bool.TryParse(GetAttribute("DisableRememberMe", "false"), out value);
          return value;
        }
        set
        {
          SetAttribute("DisableRememberMe", value.ToString());
        }
      }
    }


    /// <summary>
    /// Represents the Accounts node
    /// </summary>
    private class AccountsNode : ConfigNode
    {
      public AccountsNode(XPathNavigator navigator) : base(navigator) { }

      /// <summary>
      /// Enable/Disable lf, windows and saml accounts or just one type of account
      /// </summary>
      public bool Allow
      {
        get
        {
          bool allow;
          // Unparsable or absent text leaves allow at false.
          bool.TryParse(GetAttribute("Allow"), out allow);
          return allow;
        }
        set
        {
          SetAttribute("Allow", value.ToString());
        }
      }
    }


    /// <summary>
    /// Represents the Database node
    /// </summary>
    private class DatabaseNode : ConfigNode
    {
      public DatabaseNode(XPathNavigator navigator) : base(navigator) { }

      /// <summary>
      /// The default repository ID
      /// </summary>
      public string Name
      {
        get
        {
          return GetAttribute("Name");
        }
        set
        {
          SetAttribute("Name", value);
        }
      }
    }

    /// <summary>
    /// Wraps the Organizations element, and every method here works on its Organization children.
    /// Each returned OrganizationNode holds its own clone, so later moves on this navigator do not
    /// shift it.
    /// </summary>
    public class OrganizationListNode : ConfigNode
    {
      public OrganizationListNode(XPathNavigator navigator) : base(navigator) { }

      public OrganizationNode AddOrganization()
      {
        XPathNavigator node = m_node.Clone();
        node.AppendChildElement(string.Empty, "Organization", string.Empty, null);
        // AppendChildElement adds the new element as the last child. Moving to the first
        // Organization child and then stepping with MoveToNext until no sibling is left therefore
        // ends on the element just appended.
        node.MoveToChild("Organization", string.Empty);
        while (node.MoveToNext());
        return new OrganizationNode(node);
      }

      public void RemoveOrganization(string name)
      {
        // The name goes through XmlConvert.EncodeName before it is placed in the XPath literal, so
        // "Sales Team" is compared as "Sales_x0020_Team". Only the first matching Organization is
        // deleted, and no match does nothing.
        XPathNodeIterator xpni = m_node.Select(string.Format(@"./Organization[@Name=""{0}""]", XmlConvert.EncodeName(name)));
        if (xpni.MoveNext())
        {
          xpni.Current.DeleteSelf();
        }
      }

      public void RemoveAllOrganizations()
      {
        // The Organization nodes are collected first and then deleted one by one.
        XPathNodeIterator xpni = m_node.SelectChildren("Organization", "");
        List<XPathNavigator> nodes = new List<XPathNavigator>();
        while (xpni.MoveNext())
        {
          nodes.Add(xpni.Current.Clone());
        }
        // Deletion waits until the iterator has finished, so no node is removed from under the
        // sibling walk that found it; each clone still points at its own Organization element.
        nodes.ForEach(n => n.DeleteSelf());
      }

      /// <summary>
      /// Runs lazily as an iterator, so nothing is read until the caller enumerates. Each yielded
      /// node wraps a clone of one Organization element.
      /// </summary>
      public IEnumerable<OrganizationNode> GetOrganizations()
      {
        XPathNodeIterator xpni = m_node.SelectChildren("Organization","");
        while (xpni.MoveNext())
        {
          yield return new OrganizationNode(xpni.Current.Clone());
        }
      }

      public OrganizationNode GetOrganization(string name)
      {
        // Unlike RemoveOrganization, the name is lower-cased before encoding, so "Sales" finds
        // only an Organization whose stored Name is "sales". The method returns null when nothing
        // matches.
        XPathNodeIterator xpni = m_node.Select(string.Format(@"./Organization[@Name=""{0}""]", XmlConvert.EncodeName(name.ToLower())));
        if (xpni.MoveNext())
        {
          return new OrganizationNode(xpni.Current.Clone());
        }
        return null;
      }
    }

    public class OrganizationNode : ConfigNode
    {
      public OrganizationNode(XPathNavigator navigator) : base(navigator) { }

      public string Name
      {
        get
        {
          return GetAttribute("Name");
        }
        set
        {
          SetAttribute("Name", value);
        }
      }

      /// <summary>
      /// After DeleteSelf the navigator rests on the parent Organizations element, so further calls
      /// through this wrapper act on that parent rather than on the removed organization.
      /// </summary>
      public void RemoveOrganization()
      {
        m_node.DeleteSelf();
      }

      /// <summary>
      /// A missing TrusteeList is created with Allow set to true. An existing list keeps whatever
      /// Allow it has, which reads false when the attribute is absent. So reading AllowTrustees on
      /// an organization with no list returns true and leaves a new TrusteeList behind.
      /// </summary>
      public TrusteeListNode GetTrusteeListNode()
      {
        XPathNavigator node = m_node.Clone();
        if (!node.MoveToChild("TrusteeList", string.Empty))
        {
          node.AppendChildElement(string.Empty, "TrusteeList", string.Empty, null);
          node.MoveToChild("TrusteeList", string.Empty);
          return new TrusteeListNode(node) { Allow = true };
        }

        return new TrusteeListNode(node);
      }

      public bool AllowTrustees
      {
        get
        {
          return GetTrusteeListNode().Allow;
        }
        set
        {
          GetTrusteeListNode().Allow = value;
        }
      }

      /// <summary>
      /// Each trustee call looks up, or creates, the TrusteeList afresh; a list created here starts
      /// with Allow true.
      /// </summary>
      public LfdsTrustee AddTrustee(string name)
        {
          return GetTrusteeListNode().AddTrustee(name);
        }

      public void RemoveTrustee(string name)
        {
          GetTrusteeListNode().RemoveTrustee(name);
        }

      public void RemoveTrustee(int index)
        {
          GetTrusteeListNode().RemoveTrustee(index);
        }

      /// <summary>
      /// Deletes the TrusteeList with all its Trustee children; a later GetTrusteeListNode
      /// recreates it empty with Allow true.
      /// </summary>
      public void RemoveTrusteeList()
      {
        XPathNavigator node = m_node.Clone();
        if (node.MoveToChild("TrusteeList", ""))
        {
          node.DeleteSelf();
        }
      }
    }


    private class DomainNode : ConfigNode
    {
      public DomainNode(XPathNavigator navigator) : base(navigator) { }

      public string Database
      {
        get
        {
          return GetAttribute("Database");
        }
        set
        {
          SetAttribute("Database", value);
        }
      }

      public string Name
      {
        get
        {
          return GetAttribute("Name");
        }
        set
        {
          SetAttribute("Name", value);
        }
      }
    }


    private class DomainListNode : ConfigNode
    {
      public DomainListNode(XPathNavigator navigator) : base(navigator) { }

      /// <summary>
      /// The database is encoded before it goes into the single-quoted XPath literal.
      /// SelectSingleNode yields null when no Domain has that Database attribute, and otherwise the
      /// first match wins.
      /// </summary>
      public Obnevio.WebAccessMobileConfig.Configurations.LfdsSettings.DomainNode GetDomainNode(string database)
      {
        database = XmlConvert.EncodeName(database);
        XPathNavigator domainNode = m_node.SelectSingleNode(string.Format("Domain[@Database='{0}']", database));
        if (domainNode == null)
        {
          return null;
        }
        else
        {
          return new DomainNode(domainNode.Clone());
        }
      }

      public Obnevio.WebAccessMobileConfig.Configurations.LfdsSettings.DomainNode SetDomainNode(string database, string name)
      {
        DomainNode domainNode = GetDomainNode(database);
        //If the domain node for the given database exists, just modify the name
        if (domainNode != null)
        {
          domainNode.Name = name;
          return domainNode;
        }

        //If the domain node doesn't exist, create one
        m_node.AppendChildElement(string.Empty, "Domain", string.Empty, null);
        //We need to use an XPath to retrieve the domain node we just made because
        //after you use AppendChildElement the node still thinks that it's NodeType
        //is a Root element.
        DomainNode node = new DomainNode(m_node.SelectSingleNode("Domain[last()]").Clone());
        node.Database = database;
        node.Name = name;
        return node;
      }

      /// <summary>
      /// Deletes the whole DomainList element, not only its Domain children. The navigator then
      /// rests on the parent settings element, and GetDomainListNode recreates an empty list on its
      /// next call.
      /// </summary>
      public void ClearDomainNodes()
      {
        m_node.DeleteSelf();
      }
    }

    /// <summary>
    /// Wraps one organization's TrusteeList element; Allow marks the list as an allow list when
    /// true, and its Trustee children carry only a Name attribute.
    /// </summary>
    public class TrusteeListNode : ConfigNode
    {
      public TrusteeListNode(XPathNavigator navigator) : base(navigator) { }

      public bool Allow
        {
          get
          {
            bool value;
            bool.TryParse(GetAttribute("Allow"), out value);
            return value;
          }
          set
          {
            SetAttribute("Allow", value.ToString());
          }
        }

      public LfdsTrustee AddTrustee(string name)
        {
          XPathNavigator node = m_node.Clone();
          node.AppendChildElement(string.Empty, "Trustee", string.Empty, null);
          // Uses the same walk-to-last-sibling step as AddOrganization to land on the Trustee just
          // appended, then sets its Name.
          node.MoveToChild("Trustee", string.Empty);
          while (node.MoveToNext());
          TrusteeNode trusteeNode = new TrusteeNode(node);
          trusteeNode.Name = name;
          return GetLfdsTrustee(trusteeNode);
        }

      public void RemoveTrustee(string name)
        {
          // As with organizations, the name is encoded for the XPath literal, and only the first
          // matching Trustee is removed.
          XPathNodeIterator xpni = m_node.Select(string.Format(@"./Trustee[@Name=""{0}""]", XmlConvert.EncodeName(name)));
          if (xpni.MoveNext())
          {
            xpni.Current.DeleteSelf();
          }
        }

      public void RemoveTrustee(int index)
      {
        // The index is zero-based: 0 becomes the XPath position ./Trustee[1]. A negative or
        // too-large index selects nothing, and nothing is removed.
        XPathNodeIterator xpni = m_node.Select(string.Format("./Trustee[{0}]", index+1));
        if (xpni.MoveNext())
        {
          xpni.Current.DeleteSelf();
        }
      }

      /// <summary>
      /// Lazy, like GetOrganizations; each yielded LfdsTrustee is a new object holding a copy of
      /// the Name, so changing it does not alter the XML.
      /// </summary>
      public IEnumerable<LfdsTrustee> GetTrustees()
      {
        XPathNodeIterator xpni = m_node.SelectChildren("Trustee", "");
        while (xpni.MoveNext())
        {
          yield return GetLfdsTrustee(new TrusteeNode(xpni.Current.Clone()));
        }
      }

      private LfdsTrustee GetLfdsTrustee(TrusteeNode node)
      {
        LfdsTrustee trustee = new LfdsTrustee();
        trustee.Name = node.Name;
        return trustee;
      }

      private class TrusteeNode : ConfigNode
      {
        public TrusteeNode(XPathNavigator navigator) : base(navigator) { }

        public string Name
        {
          get
          {
            return GetAttribute("Name");
          }
          set
          {
            SetAttribute("Name", value);
          }
        }
      }
    }
  }

}
