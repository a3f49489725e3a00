using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Obnevio.Imaging;
using System.Threading;
using Web.Util;
using Obnevio.WebAccessMobileCommon.Util;
using Microsoft.Win32;

namespace Obnevio.WebAccessMobileCommon.Imaging
{
  /// <summary>
  /// This class is used to store the most recently viewed images that have been exported
  /// to temp files on the server for viewing.  Since these images are only temporarily
  /// exported and will be deleted soon after, having this cache is a great way to cut down
  /// html response time while allowing the most recent images to be viewed
  /// </summary>
  public class WAMImageCache
  {
    //guards access to the cache so that a particular image is not converted twice.
    private ReaderWriterLockSlim m_lock;

    private MruCache<string, WAMImageInfo> m_cachedImages;
    private static int s_imageCacheSize = -1;

    private const int DEFAULT_CACHE_SIZE = 10;

    /// <summary>
    /// Clears the cache of any images with the given docID.  This is useful if when we delete an annotation
    /// we need to get rid of all cached versions so it can regenerate with the actual annotations
    /// </summary>
    /// <param name="docID"></param>
    public void ClearCacheByDocumentID(int docID)
    {
      // Keys are collected first and removed afterwards, because removing while enumerating would
      // break the enumeration.
      List<string> itemsToRemove = new List<string>();

      using (Lock.GetWriterLock(m_lock))
      {
        foreach (KeyValuePair<string, WAMImageInfo> pair in m_cachedImages)
        {
          if (pair.Value.m_documentID == docID)
          {
            itemsToRemove.Add(pair.Key);
          }
        }
        foreach (String key in itemsToRemove)
        {
          m_cachedImages.Remove(key);
        }
      }
    }

    /// <summary>
    /// Clears the cache of all images
    /// </summary>
    public void ClearCache()
    {
      using (Lock.GetWriterLock(m_lock))
      {
        m_cachedImages.Clear();
      }
    }

    /// <summary>
    /// Checks the cache for the particular image.  If it already exists, return it.  Otherwise,
    /// create a new LfiBitmapSource from the filepath and return that after adding it to the cache
    /// </summary>
    /// <param name="filepath">the path to where the particular image is located.</param>
    /// <param name="documentID">the ID of the document the image belongs to</param>
    /// <param name="retrievedFromCache">set to false if the image had to be loaded from the file</param>
    /// <returns></returns>
    public LfiBitmapSource GetLfiBitmapSource(string filepath, 
                                              int documentID,
                                              ref bool retrievedFromCache)
    {
      retrievedFromCache = true;
      // Every check and read below runs under the writer lock, so no other cache method can
      // change the cache while this lookup is in progress.
      using (Lock.GetWriterLock(m_lock))
      {
      if (!m_cachedImages.ContainsKey(filepath))
      {
        {
          //check one more time; the entry is known to be missing while the lock is held
          if (!m_cachedImages.ContainsKey(filepath))
          {            
            // Only the thread that actually loads the file reports false; a thread that finds the
            // entry after waiting keeps true.
            retrievedFromCache = false;

            //create a new LfiBitmapSource using the given file path
            WAMImageInfo imageInfo = new WAMImageInfo();
            imageInfo.m_bitmap = new LfiWriteableBitmap(new Uri(System.IO.Path.GetFullPath(filepath)));
            imageInfo.m_documentID = documentID;
            imageInfo.m_filepath = filepath;

            m_cachedImages[filepath] = imageInfo;
          }
        }
      }

      // This read runs under the same writer lock as the checks above, so no clear, removal or
      // trim can drop the entry in between.
      return m_cachedImages[filepath].m_bitmap;
      }
    }

    /// <summary>
    /// Retrieves the size of the image cache from the registry, or DEFAULT_CACHE_SIZE if not present.
    /// </summary>
    /// <returns>the size of the image cache specified in the registry.</returns>
    public static int GetImageCacheSize()
    {
      // The size is read once per process and reused by every cache created afterwards; registry
      // changes take effect only after a restart.
      if (s_imageCacheSize == -1)
      {
        try
        {
          using (RegistryKey regkey = Registry.LocalMachine.OpenSubKey("Software\\Obnevio\\WebAccess"))
          {
            if (regkey != null)
            {
              // A missing value reads as an empty string, which fails to parse and falls back to
              // the default size.
              if (!Int32.TryParse(regkey.GetValue("ImageCacheSize", "").ToString(), out s_imageCacheSize))
              {
                s_imageCacheSize = DEFAULT_CACHE_SIZE;
              }

              // Sizes outside 1 to 100 fall back to the default, so the cache always holds between
              // 1 and 100 entries.
              if (s_imageCacheSize < 1 || s_imageCacheSize > 100)
              {
                s_imageCacheSize = DEFAULT_CACHE_SIZE;
              }
            }
          }
        }
        catch (Exception) { }

        // Covers a missing registry key or an exception while reading it, so -1 is never returned
        // as a size.
        if (s_imageCacheSize == -1)
          s_imageCacheSize = DEFAULT_CACHE_SIZE;
      }

      return s_imageCacheSize;
    }
    /// <summary>
    /// creates a new WAMImageCache with the size specified in the registry
    /// </summary>
    public WAMImageCache()
    {
            m_lock = new ReaderWriterLockSlim();
      // The lock is created first, because every other method takes it before touching the cache.
      m_cachedImages = new MruCache<string, WAMImageInfo>(GetImageCacheSize());
    }

    /// <summary>
    /// Removes entries older than maxAge, holding the writer lock so no other cache method can run
    /// meanwhile.
    /// </summary>
    public void TrimCache(TimeSpan maxAge)
    {
      using (Lock.GetWriterLock(m_lock))
      {
        m_cachedImages.TrimCacheByAge(maxAge);
      }
    }
  }
}
