/*
 * Supplies the About dialog with display values: this assembly's file version with a Beta or Demo
 * suffix, the file version of the assembly that defines Session, the licensed organization, and a
 * layout side for text direction. A separate lookup finds a file version in the site's bin folder
 * first and otherwise at an install path read from the machine registry. Each lookup turns a
 * failure into an empty string or a fixed label instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Pages;
using Obnevio.WebAccessMobileResources;


namespace Obnevio.WebAccessMobile.Dialogs
{
  public class About : DialogPage
  {
    protected string hDirection;

    protected override void OnLoad(EventArgs e)
    {
      ShowCancel = false;
      OKName = StringTable.GetString("OK");
      base.OnLoad(e);

      // The string table entry "rtl" maps to "right"; any other value, including a missing one,
      // maps to "left".
      hDirection = StringTable.GetString("_DIRECTION") == "rtl" ? "right" : "left";
    }

    private void ShowMobile()
    {
      string mobileVersion = GetMobileVersion();
    }

    /// <summary>
    /// Cached result of RAVersion. Null means not yet computed, and an empty string is cached on
    /// failure, so the lookup is not retried.
    /// </summary>
    private string m_raVersion = null;
    protected string RAVersion
    {
      get
      {
        if (null == m_raVersion)
        {
          try
          {
            Assembly ass = Assembly.GetAssembly(typeof(Session));
            m_raVersion = FileVersionInfo.GetVersionInfo(ass.Location).FileVersion;
          }
          catch (Exception)
          {
            m_raVersion = "";
          }          
        }
        return m_raVersion;
      }
    }

    protected string RegisteredOrganization
    {
      get
      {
        try
        {
          return WebAccessMobileCommon.License.GetLicense().RegisteredOrganization;
        }
        catch (Exception)
        {
          return "UNREGISTERED VERSION";
        }
      }
    }

    protected string Version
    {
      get
      {
        Assembly ass = Assembly.GetExecutingAssembly();
        string versionString = FileVersionInfo.GetVersionInfo(ass.Location).FileVersion;

        WebAccessMobileCommon.License license = WebAccessMobileCommon.License.GetLicense();
        if (license.IsBeta)
        {
          versionString += " Beta";
        }
        else if (license.IsDemo)
        {
          versionString += " Demo";
        }

        return versionString;
      }
    }

    private string GetMobileVersion()
    {
      try
      {
        string mobilePath = Server.MapPath("~/bin/WebAccessMobile.dll");
        // The bin copy wins, and the registry is read only when that file is absent.
        if (File.Exists(mobilePath))
        {
          return FileVersionInfo.GetVersionInfo(mobilePath).FileVersion;
        }

        using (RegistryKey webAccess = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Obnevio\Mobile", false))
        {
          if (webAccess == null)
          {
            return "";
          }

          // CurrentVersion names a subkey under the product key. That subkey's InstallPath gives
          // the folder whose bin subfolder holds the DLL.
          string key = webAccess.GetValue("CurrentVersion", "").ToString();
          if (key == "")
          {
            return "";
          }

          using (RegistryKey subKey = webAccess.OpenSubKey(key))
          {
            if (subKey == null)
            {
              return "";
            }

            string installPath = subKey.GetValue("InstallPath", "").ToString();
            if (installPath == "")
            {
              return "";
            }

            mobilePath = Path.Combine(installPath, "bin/WebAccessMobile.dll");

            return FileVersionInfo.GetVersionInfo(mobilePath).FileVersion;
          }
        }
      }
      catch (Exception)
      {
      }
      return "";
    }
  }
}
