using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.UI;

using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// Tracks temp paths with expiry times and deletes expired or unregistered files under the temp
    /// directory. All state is static and shared by every request in the application.
    /// </summary>
    public class TempFileManager
    {
        [Serializable()]
        internal class TempFile
        {
            /// <summary>
            /// Expires is the UTC time the cleanup compares against. ExpiresLocal is stored with it
            /// but is not read in this class.
            /// </summary>
            public Guid ApplicationGuid;
            public DateTime Expires;
            public DateTime ExpiresLocal;
        }

        /// <summary>
        /// Keys are lower-cased and have no trailing backslashes. Every lookup must normalize the
        /// same way, or it will miss the entry.
        /// </summary>
        private static Dictionary<string, TempFile> tempPaths = new Dictionary<string, TempFile>();
        /// <summary>
        /// Keys here are the paths exactly as given, not lower-cased, and each maps to the owning
        /// session ID.
        /// </summary>
        private static Dictionary<string, string> tempPDFPathtoSessionDict = new Dictionary<string, string>();

        /// <summary>
        /// A value of -1 means the setting has not been read yet. Initialize replaces it with the
        /// web.config value.
        /// </summary>
        private static int tempFileExpirationMinutes = -1;

        private static int s_tempFileCleanupRunning = 0; // false.
        private static ConcurrentDictionary<string, DateTime> s_lastPings = new ConcurrentDictionary<string, DateTime>();

        public static string GetLocalTempFilePath()
        {
            // Builds a new GUID-named path in the temp directory. The path is not registered, so
            // if a file is created there, the orphan pass deletes it unless AddPath is called for
            // it.
            return $"{WebAccessMobileConfig.Configuration.Instance.GetTempDirectoryPath()}\\{Guid.NewGuid().ToString()}.tmp";
        }

        public static void Initialize()
        {
            if( tempFileExpirationMinutes == -1 )
            {
                // The web.config value is read with a default of 90 and a floor of 1 minute.
                tempFileExpirationMinutes = WebServerUtil.GetWebConfigInt( "TempFileExpirationMinutes", 90, 1, int.MaxValue );
            }
        }

        // Add path to list of temporary paths that should be delete when the sessionId changes or is abandoned
        public static void AddTempPDFPath(string path, string sessionID)
        {
            // The same path is also registered for normal expiry, so it is deleted by whichever
            // cleanup reaches it first.
            lock( tempPDFPathtoSessionDict )
            {
                tempPDFPathtoSessionDict[ path ] = sessionID;
            }
            AddPath( path );
        }

        // Add path to list of temporary paths that should be expired
        public static void AddPath( string path )
        {
            Initialize();
            AddPath( path, tempFileExpirationMinutes );
        }

        // Add path to list of temporary paths that should be expired
        public static void AddPath( string path, int expirationMinutes )
        {
            // Trailing backslashes are stripped so that "C:\\t\\x\\" and "C:\\t\\x" map to the
            // same key.
            while( path.EndsWith( "\\" ) )
            {
                path = path.Substring(0, path.Length - 1 );
            }

            // NOTE: If you are adding or changing what goes into this dictionary, please check the cleanup roles
            // for the new entry.
            lock( tempPaths )
            {
                tempPaths[path.ToLower() ] = new TempFile()
                {
                    ApplicationGuid = WAMInstanceManager.GetApplicationInstanceGuid(),
                    Expires = DateTime.UtcNow.AddMinutes(expirationMinutes),
                    ExpiresLocal = DateTime.Now.AddMinutes(expirationMinutes)
                };
            }
        }

        // Remove all linearized pdfs created by the given sessionId
        public static void RemoveSessionTempPDF(string sessionID)
        {
            // The loop works on a snapshot, which allows entries to be removed during it. The
            // session ID match is ordinal and case-sensitive.
            lock (tempPDFPathtoSessionDict)
            foreach (var kvp in tempPDFPathtoSessionDict.ToList())
            {
                if (string.Equals(kvp.Value, sessionID))
                {
                    try
                    {
                        if (System.IO.File.Exists(kvp.Key))
                        {
                            AppServerLogger.TraceMessage($"TempFileManager deleting linearized pdf {kvp.Key}");
                            System.IO.File.Delete(kvp.Key);
                            // The mapping is removed only after a successful delete. If the file
                            // is already gone or the delete fails, the entry stays.
                            tempPDFPathtoSessionDict.Remove(kvp.Key);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        // Remove path from list of temporary paths that should be expired
        public static void RemovePath( string path )
        {
            while( path.EndsWith( "\\" ) )
            {
                path = path.Substring(0, path.Length - 1 );
            }
            lock( tempPaths )
            {
                tempPaths.Remove( path.ToLower() );
            }
        }
        
        public static bool ContainsPath( string path )
        {
            while( path.EndsWith( "\\" ) )
            {
                path = path.Substring(0, path.Length - 1 );
            }
            lock( tempPaths )
            {
                return tempPaths.ContainsKey( path.ToLower() );
            }
        }

        // Adding a path or pinging a path renews its expiration time
        public static void PingPath( string path )
        {
            try
            {
                DateTime lastPing;
                // Pings are throttled for each lower-cased path. A second ping within 30 seconds
                // of the last recorded one does not renew the expiry.
                if( s_lastPings.TryGetValue( path.ToLower(), out lastPing ) )
                {
                    if( DateTime.Now.Subtract( lastPing ).TotalSeconds < 30 )
                    {
                        // Throttle to avoid slowing down normal operaton.
                        return;
                    }
                }

                AddPath( path );
                // The ping time is recorded only after AddPath succeeds, so a failed renewal is
                // retried on the next ping.
                s_lastPings[path.ToLower()] = DateTime.Now;
            }
            catch( Exception e )
            {
                AppServerLogger.LogException( e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Generic, null );
            }
        }

        public static void Cleanup()
        {
            // Only one cleanup runs at a time. A call made while another cleanup is running
            // returns at once without waiting.
            if( Interlocked.Exchange( ref s_tempFileCleanupRunning, 1 ) == 0 ) // Mutual Exclusion.
            {
                Initialize();
                try
                {
                    // Expired entries are handled first. Entries whose delete failed stay
                    // registered, so the orphan pass below skips them instead of deleting them a
                    // second way.
                    CleanupExpiredFiles();
                    CleanupOrphanedFiles();

                    // Time out the ping throttles
                    foreach( var key in s_lastPings.ToList() )
                    {
                        // Throttle records older than 8 hours are dropped so the dictionary does
                        // not grow without bound.
                        if( DateTime.Now.Subtract( key.Value ).TotalHours > 8 )
                        {
                            DateTime time;
                            s_lastPings.TryRemove( key.Key, out time );
                        }
                    }
                }
                catch( Exception e )
                {
                    AppServerLogger.LogException( e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Generic, null );
                }
                // Every exception in the body is caught, so the flag is always reset and later
                // cleanups can run.
                Interlocked.Exchange( ref s_tempFileCleanupRunning, 0 ); // not running
            }
        }

        // Checks the filesystem for files and folders not listed as temporary paths, and deletes them
        public static void CleanupOrphanedFiles()
        {
            // Walks the temp directory breadth-first. Any unhidden, non-system file that is not
            // registered is deleted on sight, whatever its age.
            try
            {
                string tempFolderPath = WebAccessMobileConfig.Configuration.Instance.GetTempDirectoryPath();
                Queue<Pair> queue = new Queue<Pair>();
                // Level 0 is the temp root and level 1 its direct children. Neither is ever
                // deleted as an empty folder.
                queue.Enqueue( new Pair( tempFolderPath, 0 ) ); // original folder is level 0.
                while( queue.Count > 0 )
                {
                    Pair entry = queue.Dequeue();
                    string path = (string)entry.First;
                    int level = (int)entry.Second;
                    System.IO.DirectoryInfo folder = new System.IO.DirectoryInfo( path );
                    int count = 0;
                    foreach( System.IO.FileSystemInfo info in folder.GetFileSystemInfos() )
                    {
                        // The count includes hidden, system and registered entries that are
                        // skipped. A folder holding only such entries is therefore not treated as
                        // empty.
                        count++;
                        if( WebStorageUtil.PersistentStorageMode() )
                        {
                            Thread.Sleep( 50 ); // Throttle in persistent storage mode.
                        }
                        try
                        {
                            System.IO.FileAttributes attributes = info.Attributes;
                            if( ( attributes & System.IO.FileAttributes.System ) == System.IO.FileAttributes.System ||
                                ( attributes & System.IO.FileAttributes.Hidden ) == System.IO.FileAttributes.Hidden )
                            {
                                continue; // Skip system/hidden files and folders
                            }

                            // A registered folder is not descended into, so nothing inside it is
                            // touched by this pass.
                            if( ContainsPath( info.FullName ) )
                            {
                                continue; // This file or folder was added manually, so should not be cleaned up automatically
                            }

                            if( ( attributes & System.IO.FileAttributes.Directory ) == System.IO.FileAttributes.Directory )
                            {
                                queue.Enqueue( new Pair( info.FullName, level + 1 ) ); // add folder to queue to later scan it for expired files and folders
                            }
                            else
                            {
                                AppServerLogger.TraceMessage( $"TempFileManager deleting orphaned file {info.FullName}" );
                                info.Delete(); // Delete Files
                            }
                        }
                        catch( Exception e )
                        {
                            AppServerLogger.LogException( e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Generic, null );
                        }
                    }

                    // An empty folder at level 2 or deeper is removed only once its last write is
                    // older than the expiry time. With 90 minutes, a folder last written 100
                    // minutes ago is deleted, but one written 60 minutes ago is kept.
                    if( level > 1 ) // don't cleanup the temp or wam temp directory
                    {
                        // If the folder is empty and has not been written to in enough time to have expired
                        if( count == 0 )
                        {
                            // If the difference between now and the directory's last change time is greater than the expiration time
                            if( DateTime.UtcNow.Subtract( folder.LastWriteTimeUtc ).TotalMinutes > tempFileExpirationMinutes )
                            {
                                AppServerLogger.TraceMessage( $"TempFileManager deleting orphaned directory {folder.FullName}" );
                                folder.Delete(); // Delete Empty Folders.
                            }
                        }
                    }
                }
            }
            catch( Exception e )
            {
                AppServerLogger.LogException( e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Generic, null );
            }
        }

        // When a path is added to tempPaths it gets an expiration date.
        // This function deletes the expired files and folders.
        public static void CleanupExpiredFiles()
        {
            // Expired keys are collected first, because removing entries from tempPaths while
            // enumerating it would throw.
            try
            {
                // seconds since expiration of each expired path
                Dictionary<string, int> times = new Dictionary<string, int>();

                lock( tempPaths )
                foreach( KeyValuePair<string, TempFile> pair in tempPaths )
                {
                    if( pair.Value.Expires < DateTime.UtcNow )
                    {
                        // Stores how long ago each entry expired, in whole seconds.
                        times[pair.Key] = (int)(DateTime.UtcNow.Subtract( pair.Value.Expires ).TotalSeconds);
                    }
                }

                foreach( string expiredPath in times.Keys )
                {
                    try
                    {
                        bool delete = false;
                        if( System.IO.Directory.Exists( expiredPath ) )
                        {
                            AppServerLogger.TraceMessage( $"TempFileManager deleting expired directory {expiredPath}" );
                            delete = true;
                            // Directories are deleted recursively, including any contents that
                            // were registered separately.
                            System.IO.Directory.Delete( expiredPath, true );
                        }
                        else if( System.IO.File.Exists( expiredPath ) )
                        {
                            AppServerLogger.TraceMessage( $"TempFileManager deleting expired file {expiredPath}" );
                            delete = true;
                            System.IO.File.Delete( expiredPath );
                        }

                        bool removeItem = false;
                        if( delete )
                        {
                            // Only remove from list if we successfully deleted, to try again
                            removeItem = true;
                        }
                        else if( times[expiredPath] > tempFileExpirationMinutes * 60 * 3 ) // Approx minutes to seconds * 3x default expiration
                        {
                            // Remove items expired for a long time, even if they were already deleted
                            removeItem = true;
                        }
                        if( removeItem )
                        {
                            lock( tempPaths )
                            {
                                tempPaths.Remove( expiredPath );
                            }
                        }
                    }
                    catch( Exception e )
                    {
                        AppServerLogger.LogException( e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Generic, null );
                    }
                    if( WebStorageUtil.PersistentStorageMode() )
                    {
                        Thread.Sleep( 50 ); // Throttle in persistent storage mode.
                    }
                }
            }
            catch( Exception e )
            {
                AppServerLogger.LogException( e, WAMLoggingOptions.LogLevel.Debug, AppServerLogger.ErrorType.Generic, null );
            }
        }
    }
}
