/*
 * Reads and writes logging settings kept under one configuration node. Levels, sizes, ages and
 * paths live as child elements that are created on first access, while three tracing flags are
 * attributes of the node itself. The trace level and the log file path are also mirrored into
 * NLog.config in the web application root, which the constructor loads when present and each of
 * those two setters saves after editing. nlog_node is shared between those members: each NLog
 * access first points it at the element to edit, either the first logger rule or the first target,
 * and only then reads or writes its attribute.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Obnevio.WebAccessMobileConfig.Configurations
{
  public class WAMLoggingOptions : ConfigNode, IWAMLoggingOptions
  {
    /// <summary>
    /// Points at whichever NLog element was selected last. It stays null until a selection
    /// succeeds, and the NLog attribute helpers use it without checking.
    /// </summary>
    protected XPathNavigator nlog_node;

    /// <summary>
    /// Resolves NLog.config against the application root, through the current request's
    /// Server.MapPath when a request is running and otherwise through HostingEnvironment.MapPath.
    /// </summary>
    private string NlogPath
    {
      get
      {
        string path = "NLog.config";
        if (!System.IO.Path.IsPathRooted(path))
        {
          if (System.Web.HttpContext.Current != null && System.Web.HttpContext.Current.Server != null)
          {
            path = System.IO.Path.Combine(System.Web.HttpContext.Current.Server.MapPath("~"), path);
          }
          else
          {
            path = System.IO.Path.Combine(System.Web.Hosting.HostingEnvironment.MapPath("~"), path);
          }
        }

        return path;
      }
    }
    
    /// <summary>
    /// Stays an empty document when no NLog.config exists at construction, so every later selection
    /// in it finds nothing.
    /// </summary>
    protected XmlDocument Nlog = new XmlDocument();

    public enum LogLevel
    {
      None = 0,
      Critical = 1,
      Important = 5,
      Informational = 10,
      Debug = 100
    }

    public WAMLoggingOptions(XPathNavigator node)
      : base(node)
    {
      if (System.IO.File.Exists(this.NlogPath))
      {
        this.Nlog.Load(this.NlogPath);
      }
    }

    /// <summary>
    /// Returns a navigator on the named child, appending an empty element first when it is missing,
    /// so reads create elements too. Null is returned only if the child still cannot be found after
    /// the append.
    /// </summary>
    private XPathNavigator ChildNode(string name)
    {
      XPathNavigator node = m_node.Clone();
      if (node.MoveToChild(name, ""))
      {
        return node;
      }

      node.AppendChild(string.Format("<{0}></{0}>", name));

      if (node.MoveToChild(name, ""))
      {
        return node;
      }

      return null;
    }

    protected string NLogGetAttribute(string propName)
    {
      return XmlConvert.DecodeName(this.NLogGetAttribute(propName, ""));
    }

    /// <summary>
    /// A missing or empty attribute yields def. The result is XmlConvert-decoded, so "_x0020_"
    /// comes back as a space.
    /// </summary>
    protected string NLogGetAttribute(string propName, string def)
    {
      string value;
      if (string.IsNullOrEmpty(value = this.nlog_node.GetAttribute(propName, "")))
      {
        value = def;
      }

      return XmlConvert.DecodeName(value);
    }

    /// <summary>
    /// Overwrites the attribute when it already exists; otherwise it adds the attribute to the
    /// element that nlog_node points at.
    /// </summary>
    protected void NLogSetAttribute(string name, string value)
    {
      XPathNavigator node = this.nlog_node.Clone();
      if (node.MoveToAttribute(name, ""))
      {
        node.SetValue(value);
        return;
      }

#pragma warning disable CS0618 // Type or member is obsolete
      node.CreateAttribute("", name, "", value);
#pragma warning restore CS0618 // Type or member is obsolete
    }

    public LogLevel TraceLogLevel
    {
      get
      {
        return CalculateLogLevel(ChildNode("TraceLogLevel").Value, LogLevel.None);
      }

      set
      {
        // The config child is written before the NLog edit, so it keeps the new level even when
        // NLog.config is absent or fails to save, because every exception from the NLog part is
        // swallowed.
        ChildNode("TraceLogLevel").SetTypedValue(GetLogLevelString(value));
        try
        {
          var nav = Nlog.CreateNavigator();
          XmlNamespaceManager nameSpaceManager = new XmlNamespaceManager(nav.NameTable);
          nameSpaceManager.AddNamespace("x", "http://www.nlog-project.org/schemas/NLog.xsd");
          // Only the first logger rule is changed; any other rules keep their minlevel.
          var nodeIt = nav.Select("/x:nlog/x:rules/x:logger", nameSpaceManager);
          if (nodeIt.MoveNext())
          {
            nlog_node = nodeIt.Current;
          }

          this.NLogSetAttribute("minlevel", GetNLogLevelString(value));
          this.Nlog.Save(this.NlogPath);
        }
        catch
        {
        }
      }
    }

    public LogLevel EventLogLevel
    {
      get
      {
        // Like TraceLogLevel, an empty or unrecognised stored value reads as None.
        return CalculateLogLevel(ChildNode("EventLogLevel").Value, LogLevel.None);
      }

      set
      {
        ChildNode("EventLogLevel").SetTypedValue(GetLogLevelString(value));
      }
    }

    public int LogRolloverBytes
    {
      get
      {
#pragma warning disable CS0618 // Type or member is obsolete
        return Util.StringUtil.GetIntValue(ChildNode("LogRolloverBytes").Value, 1024 * 1024);
#pragma warning restore CS0618 // Type or member is obsolete
      }

      set
      {
        ChildNode("LogRolloverBytes").SetTypedValue(value);
      }
    }

    public int MaxLogAgeDays
    {
      get
      {
#pragma warning disable CS0618 // Type or member is obsolete
        return Util.StringUtil.GetIntValue(ChildNode("MaxLogAgeDays").Value, 30);
#pragma warning restore CS0618 // Type or member is obsolete
      }

      set
      {
        ChildNode("MaxLogAgeDays").SetTypedValue(value);
      }
    }

    public bool UseSystemEventLog
    {
      get
      {
        var value = ChildNode("UseSystemEventLog").Value;
        bool defaultVal = true;
#pragma warning disable CS0618 // Type or member is obsolete
        return Util.StringUtil.GetBooleanValue(value, defaultVal);
#pragma warning restore CS0618 // Type or member is obsolete
      }

      set
      {
        // Stored as "Yes" or "No", the same form the three attribute flags below use.
        ChildNode("UseSystemEventLog").SetValue(value ? "Yes" : "No");
      }
    }

    public bool UseSystemEventTrace
    {
      get
      {
#pragma warning disable CS0618 // Type or member is obsolete
        return Util.StringUtil.GetBooleanValue(ChildNode("UseSystemEventTrace").Value, false);
#pragma warning restore CS0618 // Type or member is obsolete
      }
      set
      {
        ChildNode("UseSystemEventTrace").SetValue(value ? "Yes" : "No");
      }
    }

    public string NLogPath
    {
      get
      {
        try
        {
          var nav = this.Nlog.CreateNavigator();
          XmlNamespaceManager nameSpaceManager = new XmlNamespaceManager(nav.NameTable);
          nameSpaceManager.AddNamespace("x", "http://www.nlog-project.org/schemas/NLog.xsd");
          // Only the first target's fileName is read. With no document or no such element,
          // nlog_node may be null, and the resulting exception is turned into "" by the catch.
          var nodeIt = nav.Select("/x:nlog/x:targets/x:target", nameSpaceManager);
          if (nodeIt.MoveNext())
          {
            nlog_node = nodeIt.Current;
          }

          string attribVal = this.NLogGetAttribute("fileName");

          return string.IsNullOrEmpty(attribVal) ? string.Empty : XmlConvert.DecodeName(attribVal);
        }
        catch
        {
          return "";
        }
      }
      set
      {
        try
        {
          var nav = this.Nlog.CreateNavigator();
          XmlNamespaceManager nameSpaceManager = new XmlNamespaceManager(nav.NameTable);
          nameSpaceManager.AddNamespace("x", "http://www.nlog-project.org/schemas/NLog.xsd");
          var nodeIt = nav.Select("/x:nlog/x:targets/x:target", nameSpaceManager);
          if (nodeIt.MoveNext())
          {
            nlog_node = nodeIt.Current;
          }

          // Any failure here is swallowed, so the setter gives no sign that NLog.config was left
          // unchanged.
          this.NLogSetAttribute("fileName", value);
          this.Nlog.Save(this.NlogPath);
        }
        catch
        {
        }
      }
    }

    public string EventLogDirectory
    {
      get
      {
        string path = ChildNode("EventLogDirectory").Value;
        if (!string.IsNullOrEmpty(path))
        {
          return XmlConvert.DecodeName(path);
        }

        return string.Empty;
      }
      set
      {
        // Stored XmlConvert-encoded, so "Log Files" is kept as "Log_x0020_Files" and decoded on
        // read; empty storage reads back as "".
        ChildNode("EventLogDirectory").SetValue(XmlConvert.EncodeName(value));
      }
    }

    /// <summary>
    /// Numeric text is bucketed upward: "0" or "-3" give None, "1" Critical, "2" to "5" Important,
    /// "7" Informational, and "11" to "100" Debug. Text that is not a number, or a number above 100
    /// such as "150", is matched by lower-cased prefix instead, so "Debugging" gives Debug and
    /// "info" gives Informational. Anything unmatched, or empty, becomes defVal, and the result is
    /// raised to minVal when it falls below it.
    /// </summary>
    private static LogLevel CalculateLogLevel(string strValue, LogLevel defVal, LogLevel minVal = LogLevel.None)
    {
      // -1 marks "not yet decided", since no defined level has that value.
      LogLevel logging = (LogLevel)(-1);
      if (!string.IsNullOrEmpty(strValue))
      {
        int intValue = -1;
        if (int.TryParse(strValue, out intValue))
        {
          if (intValue < 1)
          {
            logging = LogLevel.None;
          }
          else if (intValue <= 1)
          {
            logging = LogLevel.Critical;
          }
          else if (intValue <= 5)
          {
            logging = LogLevel.Important;
          }
          else if (intValue <= 10)
          {
            logging = LogLevel.Informational;
          }
          else if (intValue <= 100)
          {
            logging = LogLevel.Debug;
          }
        }

        if (logging == (LogLevel)(-1))
        {
          strValue = strValue.ToLower();
          if (strValue.StartsWith("none"))
          {
            logging = LogLevel.None;
          }
          else if (strValue.StartsWith("critical"))
          {
            logging = LogLevel.Critical;
          }
          else if (strValue.StartsWith("important"))
          {
            logging = LogLevel.Important;
          }
          else if (strValue.StartsWith("info"))
          {
            logging = LogLevel.Informational;
          }
          else if (strValue.StartsWith("debug"))
          {
            logging = LogLevel.Debug;
          }
        }
      }

      if (logging == (LogLevel)(-1))
      {
        logging = defVal;
      }
      if (logging < minVal)
      {
        logging = minVal;
      }

      return logging;
    }

    /// <summary>
    /// Writes the name form that CalculateLogLevel's prefix match reads back. An undefined value is
    /// written as its number and reads back as the bucket it falls in, for example 50 as Debug.
    /// </summary>
    private static string GetLogLevelString(LogLevel logLevel)
    {
      switch (logLevel)
      {
        case LogLevel.None:
          return "None";
        case LogLevel.Critical:
          return "Critical";
        case LogLevel.Important:
          return "Important";
        case LogLevel.Informational:
          return "Informational";
        case LogLevel.Debug:
          return "Debug";
        default:
          return ((int)logLevel).ToString();
      }
    }

    /// <summary>
    /// Maps levels to NLog names for the logger's minlevel. None and Debug both give "Debug", so
    /// NLog.config alone cannot tell them apart.
    /// </summary>
    private static string GetNLogLevelString(LogLevel logLevel)
    {
      switch (logLevel)
      {
        case LogLevel.None:
          return "Debug";
        case LogLevel.Critical:
          return "Fatal";
        case LogLevel.Important:
          return "Warn";
        case LogLevel.Informational:
          return "Info";
        case LogLevel.Debug:
          return "Debug";
        default:
          return ((int)logLevel).ToString();
      }
    }

    public string RepositoryAccessTracePath
    {
      get
      {
        string path = ChildNode("RepositoryAccessTracePath").Value;
        if (!string.IsNullOrEmpty(path))
        {
          return XmlConvert.DecodeName(path);
        }

        return string.Empty;
      }
      set
      {
        // Encoded and decoded the same way as EventLogDirectory.
        ChildNode("RepositoryAccessTracePath").SetValue(XmlConvert.EncodeName(value));
      }
    }
    public bool RepositoryAccessTracingEnabled
    {
      get
      {
#pragma warning disable CS0618 // Type or member is obsolete
        // These flags are attributes of the node itself rather than child elements, and a missing
        // attribute reads as false.
        return Util.StringUtil.GetBooleanValue(GetAttribute("RepositoryAccessTracingEnabled"), false);
#pragma warning restore CS0618 // Type or member is obsolete
      }

      set
      {
        SetAttribute("RepositoryAccessTracingEnabled", value ? "Yes" : "No");
      }
    }

    public bool WAMTracingEnabled
    {
      get
      {
#pragma warning disable CS0618 // Type or member is obsolete
        // Reads true only when the attribute is set and RepositoryAccessTracePath is non-empty, so
        // setting the flag without a path still reads false.
        return Util.StringUtil.GetBooleanValue(GetAttribute("WAMTracingEnabled"), false) && !string.IsNullOrEmpty(RepositoryAccessTracePath);
#pragma warning restore CS0618 // Type or member is obsolete
      }

      set
      {
        SetAttribute("WAMTracingEnabled", value ? "Yes" : "No");
      }
    }

    public bool AppLoggingEnabled
    {
      get
      {
#pragma warning disable CS0618 // Type or member is obsolete
        return Util.StringUtil.GetBooleanValue(GetAttribute("AppLoggingEnabled"), false);
#pragma warning restore CS0618 // Type or member is obsolete
      }

      set
      {
        SetAttribute("AppLoggingEnabled", value ? "Yes" : "No");
      }
    }
  }
}
