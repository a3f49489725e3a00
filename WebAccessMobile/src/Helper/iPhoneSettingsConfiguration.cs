/*
 * Reads true/false and integer attributes from the iPhoneSettings element of an XML file whose
 * path comes from an appSettings entry. The parsed document, its path and the file's write time
 * are cached in static fields. Every property getter first calls CheckUpdates, which reloads the
 * file when nothing is cached or the file has been written since the last load. Any exception, a
 * missing file or a missing attribute yields false or 0.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using System.Configuration;
using System.Web;
using System.Web.Hosting;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileConfig;

namespace Obnevio.WebAccessMobile.Helper
{
  public class iPhoneSettingsConfiguration
  {
    private static string m_configFullPath = string.Empty;
    private static XmlDocument m_doc = null;
    private static DateTime m_lastLoadTime = DateTime.MinValue;

    /// <summary>
    /// A relative path is resolved against the application root, using the current request's server
    /// when one exists and the hosting environment otherwise. Any remaining error returns an empty
    /// string.
    /// </summary>
    private static string GetConfigFilePath()
    {
      try
      {
        string output = ConfigurationManager.AppSettings["WebAccessConfigurationFileProgramData"];

        if (false == Path.IsPathRooted(output))
        {
          try
          {
            // Try to use context to support cloudconfig.
            output = Path.Combine(HttpContext.Current.Server.MapPath("~"), output);
          }
          catch (Exception)
          {
            // request may be null if configuration is resolved not through web request
            output = Path.Combine(HostingEnvironment.MapPath("~"), output);
          }
        }

        return output;
      }
      catch (Exception)
      {
      }
      return string.Empty;
    }

    private static void CheckUpdates()
    {
      // The file is reloaded when nothing is cached or its write time is newer than the stored
      // one. A missing file clears the cache, so each later call checks again because m_doc stays
      // null.
      if (null == m_doc || (!string.IsNullOrEmpty(m_configFullPath) && File.GetLastWriteTime(m_configFullPath) > m_lastLoadTime))
      {
        string programDataConfigurationFilePath = GetConfigFilePath();

        if (File.Exists(programDataConfigurationFilePath))
        {
          m_doc = new XmlDocument();

          m_doc.Load(programDataConfigurationFilePath);

          m_configFullPath = programDataConfigurationFilePath;

          // The stored time is the file's write time rather than the time of loading, so the check
          // above fires only after a later edit.
          m_lastLoadTime = File.GetLastWriteTime(programDataConfigurationFilePath);
        }
        else
        {
          m_doc = null;

          m_configFullPath = string.Empty;

          m_lastLoadTime = DateTime.MinValue;
        }
      }
    }

    public static bool DisableAutoLogin
    {
      get
      {
        try
        {
          CheckUpdates();

          if (null != m_doc)
          {
            XPathNavigator nav = m_doc.CreateNavigator();
            // Only the first iPhoneSettings element under the configured root is read. The
            // attribute must equal "true" ignoring case, so "True" gives true while "1" or "yes"
            // give false.
            XPathNodeIterator it = nav.Select("/" + WebAccessMobileConfig.Configuration.WAConfiguration.GetRootName() + "/iPhoneSettings");
            if (it.MoveNext())
            {
              XPathNavigator nav2 = it.Current;
              string valStr = nav2.GetAttribute("DisableAutoLogin", "");
              if (!string.IsNullOrEmpty(valStr) && string.Equals("true", valStr, StringComparison.InvariantCultureIgnoreCase))
              {
                return true;
              }
            }
          }

          return false;
        }
        catch (Exception)
        {
          return false;
        }
      }
    }
    
    /// <summary>
    /// Same lookup as DisableAutoLogin, reading the DisableOCR attribute.
    /// </summary>
    public static bool DisableOCR
    {
      get
      {
        try
        {
          CheckUpdates();

          if (null != m_doc)
          {
            XPathNavigator nav = m_doc.CreateNavigator();
            XPathNodeIterator it = nav.Select("/" + WebAccessMobileConfig.Configuration.WAConfiguration.GetRootName() + "/iPhoneSettings");
            if (it.MoveNext())
            {
              XPathNavigator nav2 = it.Current;
              string valStr = nav2.GetAttribute("DisableOCR", "");
              if (!string.IsNullOrEmpty(valStr) && string.Equals("true", valStr, StringComparison.InvariantCultureIgnoreCase))
              {
                return true;
              }
            }
          }
          
          return false;
        }
        catch (Exception)
        {
          return false;
        }
      }
    }

    // Skip the check with RioAvante repo for internal testing
    // This is for testing the behind the scene functionality while we are waiting for the cloud team.
    public static bool InternalLFSkipRioAvanteCheck
    {
      // Same lookup as DisableAutoLogin, reading the InternalLFSkipRioAvanteCheck attribute.
      get
      {
        try
        {
          CheckUpdates();

          if (null != m_doc)
          {
            XPathNavigator nav = m_doc.CreateNavigator();
            XPathNodeIterator it = nav.Select("/" + WebAccessMobileConfig.Configuration.WAConfiguration.GetRootName() + "/iPhoneSettings");
            if (it.MoveNext())
            {
              XPathNavigator nav2 = it.Current;
              string valStr = nav2.GetAttribute("InternalLFSkipRioAvanteCheck", "");
              if (!string.IsNullOrEmpty(valStr) && string.Equals("true", valStr, StringComparison.InvariantCultureIgnoreCase))
              {
                return true;
              }
            }
          }

          return false;
        }
        catch (Exception)
        {
          return false;
        }
      }
    }

    // return the max number of items to show on a page in search results
    // if value is not set or set to 0, default to the concept of an 'infinite' number of items on a page
    public static int SearchResultsMaxSize
    {
      // For example, "25" returns 25, while "abc" or a missing attribute fails TryParse and falls
      // through to 0.
      get
      {
        try
        {
          CheckUpdates();
          if (null != m_doc)
          {
            XPathNavigator nav = m_doc.CreateNavigator();
            XPathNodeIterator it = nav.Select("/" + WebAccessMobileConfig.Configuration.WAConfiguration.GetRootName() + "/iPhoneSettings");
            if (it.MoveNext())
            {
              XPathNavigator nav2 = it.Current;
              string valStr = nav2.GetAttribute("SearchResultsMaxSize", "");
              int size = 0;
              if (int.TryParse(valStr, out size))
              {
                // "0" will default to infinite
                // negative values are treated as 0
                return Math.Max(0, size);
              }
            }
          }

          return 0;
        }
        catch (Exception)
        {
          return 0;
        }
      }
    }
  }
}
