using System.Web;
using System.IO;

namespace Obnevio.WebAccessMobile.Helper
{
  /// <summary>
  /// This class is used for the singleton pattern for getting the temp dirrectory, 
  /// or setting the temp directory if it does not exist yet
  /// </summary>
  class TempDirectory
  {
    private static TempDirectory instance = null;

    private static object instanceLock = new object();

    private string tempDirectoryPath;

    /// <summary>
    /// Gets the instance of the TempDirectory singleton
    /// </summary>
    public static TempDirectory Instance
    {
      get
      {
        // Lock the instance, will make this multi-thread safe
        lock (instanceLock)
        {
          if (instance == null)
          {
            instance = new TempDirectory();
          }
        }

        return instance;
      }
    }

    /// <summary>
    /// Sets and gets the Temp Directory
    /// </summary>
    public string TempDirectoryPath
    {
      get
      {
        return tempDirectoryPath;
      }
      set
      {
        // Null or empty values are ignored so a set path is never cleared.
        if (!string.IsNullOrEmpty(value))
        {
          tempDirectoryPath = value;
        }
      }
    }
  }
}
