/*
 * Tracks uploaded files by token in a shared "UploadedFiles" dictionary held in the "<global>" web
 * storage, while the file bytes themselves are kept through a WAMDataStore created in the static
 * constructor. The Put, CreateFile and PutWithToken methods register an entry with an expiry 90
 * minutes ahead. Readers look an entry up by its token string, and several of them push that
 * expiry forward. A timer started in the static constructor, together with Cleanup and the
 * per-session sweeps, removes expired entries. Cloud import operations live in a second dictionary
 * keyed by import token, each with a set of committed file tokens. Accesses refresh an operation's
 * own expiry, and Cleanup keeps expired files whose operation is still live.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using System.Threading;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobileConfig.Configurations;


namespace Obnevio.WebAccessMobileCommon
{
    public class WAMUploadManager
    {
        /// <summary>
        /// Record kept per upload token in the UploadedFiles dictionary and passed to the data
        /// store as the IStoredContent that identifies the stored bytes.
        /// </summary>
        [Serializable]
        public class UploadFileEntryInfo : IStoredContent
        {
            /// <summary>
            /// For Put(byte[]) and Put(Stream) this is a temp path whose file is deleted once the
            /// data store has been given it. For Put(path) it is the caller's path, which is also
            /// deleted. PutWithToken uses a path under the Uploads directory. The Put overload with
            /// isCopy leaves it unset.
            /// </summary>
            public String savePath;
            public String sessionId;
            /// <summary>
            /// UTC time, compared against DateTime.UtcNow by every sweep; an entry is removable
            /// once this is earlier than the current time.
            /// </summary>
            public DateTime expireTime;
            public String fileName;
            public Util.Token Token { get; set; }
            public string mimeType { get; set; }
            public string Extension { get; set; }
            /// <summary>
            /// Links the file to a CloudImportServiceOperation. While it is set and that operation
            /// has not expired, Cleanup keeps the file even past its own expireTime.
            /// FinishExternalImport sets it back to null.
            /// </summary>
            public Util.Token CloudImportToken { get; set; }
        }

        /// <summary>
        /// Stored in the CLOUD_IMPORT_SERVICE_OPERATIONS dictionary under its importToken string.
        /// Every method that edits an operation assigns it back to the dictionary under the same
        /// key afterwards; new edits should keep that write-back step.
        /// </summary>
        [Serializable]
        private class CloudImportServiceOperation
        {
            public string importToken;
            public string repositoryName;
            public int folderId;
            public string sessionId;
            public DateTime expireTime;
            public UploadFileProgressData progress;
            /// <summary>
            /// Count of files committed to this import, incremented once per CommitFile call.
            /// </summary>
            public int uploadedFiles;
        }

        const string UPLOADED_FILES_KEY = "UploadedFiles";
        const string CLOUD_IMPORT_SERVICE_OPERATIONS = "CloudImportServiceOperations";
        /// <summary>
        /// Prefix of a set name: the set holding committed file tokens for one import is this
        /// prefix plus the import token string.
        /// </summary>
        const string CLOUD_IMPORT_FILES_KEY = "CloudImportFileTokens/";
        /// <summary>
        /// Prefix of a per-import set name, built the same way; CancelCloudImport reads it as a
        /// second source of file tokens.
        /// </summary>
        const string CLOUD_UPLOAD_FILES_KEY = "CloudUploadFileTokens/";

        static TimerCallback RemoveUnusedFilesCallback = null;
        /// <summary>
        /// Null means no sweep timer is running. startInterval checks it to avoid creating a second
        /// timer, and stopInterval resets it so the timer can be started again.
        /// </summary>
        static Util.TimerWrapper RemoveUnusedFilesTimer = null;
        /// <summary>
        /// Default lifetime of an upload entry. It is also used when CreateFile gets a zero
        /// timeout, and GetFilePath resets an entry's expiry to now plus this value.
        /// </summary>
        static TimeSpan timeoutValue = TimeSpan.FromMinutes(90);
        /// <summary>
        /// Lifetime of a cloud import operation, measured from its most recent access; most
        /// accessors reset the expiry to now plus this value.
        /// </summary>
        static TimeSpan cloudImportTimeoutValue = TimeSpan.FromMinutes(120);

        /// <summary>
        /// Queue of upload tokens gathered during one HTTP request and deleted together by
        /// DelayedDelete at a later point in that request.
        /// </summary>
        private class DelayedFileDeletion
        {
            List<Util.Token> ToDelete = new List<Util.Token>();
            /// <summary>
            /// Queues each token at most once: it returns false if the list already contains the
            /// token (by the token's own equality) and true when it was added.
            /// </summary>
            public bool Add(Util.Token token)
            {
                if (ToDelete.Contains(token))
                    return false;
                ToDelete.Add(token);
                return true;
            }

            /// <summary>
            /// Works in two phases. It first drops each queued token's dictionary entry and
            /// collects that entry's savePath, skipping tokens that are no longer tracked. It then
            /// deletes the collected files. A failure on one file is swallowed so the remaining
            /// paths are still processed.
            /// </summary>
            public bool Delete()
            {

                List<String> DeletedPaths = new List<string>();

                IDictionary<string, UploadFileEntryInfo> UploadedFilesList = WebStorageUtil.GetWebStorage("<global>")
                    .GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY);

                // cycles through delete paths
                foreach (Util.Token deletedToken in ToDelete)
                {
                    UploadFileEntryInfo entry;
                    if (UploadedFilesList.TryGetValue(deletedToken.ToString(), out entry))
                    {
                        DeletedPaths.Add(entry.savePath);
                        UploadedFilesList.Remove(deletedToken.ToString());
                    }
                }

                //cleans up files in physical storage
                try
                {
                    foreach (String savePath in DeletedPaths)
                    {
                        try
                        {
                            // The file may already be gone, for example after Put has removed its
                            // temp file, so only existing files are deleted. RemovePath still
                            // runs, dropping the path that PutWithToken registered through
                            // TempFileManager.AddPath.
                            if (File.Exists(savePath))
                                File.Delete(savePath);
                            TempFileManager.RemovePath(savePath);
                        }
                        catch
                        {
                            /* Not much to do */
                        }
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Delayed deletion queues keyed by the request object itself. The dictionary is shared by
        /// all threads, so RemoveEntryDelayed and DelayedDelete access it only while holding its
        /// Monitor lock.
        /// </summary>
        static Dictionary<HttpRequest, DelayedFileDeletion> DelayedDeletions =
            new Dictionary<HttpRequest, DelayedFileDeletion>();


        /// <summary>
        /// Set to 1 while Cleanup runs and back to 0 when it ends; it is changed only through
        /// Interlocked.Exchange.
        /// </summary>
        static int s_deleteCallbackRunning = 0;

        /// <summary>
        /// Used when the configured deletion period is missing, cannot be parsed, or is zero or
        /// negative.
        /// </summary>
        const int DEFAULT_UPLOADMANAGER_DELETIONPERIOD_MINUTES = 1;

        /// <summary>
        /// Assigned by the static constructor before the sweep timer starts, so the timer callback
        /// and every public method find it already set.
        /// </summary>
        static WAMDataStore DataStore;
        /// <summary>
        /// Interlocked.Exchange writes 1 and returns the old value. A nonzero result means another
        /// Cleanup call is running, so this call returns at once instead of waiting. The two passes
        /// have separate try blocks, so a failure in the file pass does not skip the operation
        /// pass, and the flag is always cleared at the end.
        /// </summary>
        public static void Cleanup()
        {
            if (0 != Interlocked.Exchange(ref s_deleteCallbackRunning, 1))
                return;
            // One timestamp is used for the whole file pass, so every entry is judged against the
            // same moment.
            DateTime curTime = DateTime.UtcNow;
            List<string> removeKeyList = new List<string>();
            try
            {
                IStateServer uploadStorage = WebStorageUtil.GetWebStorage("<global>");
                IDictionary<string, WAMUploadManager.UploadFileEntryInfo> uploadedFiles = uploadStorage.GetDictionary<WAMUploadManager.UploadFileEntryInfo>(UPLOADED_FILES_KEY);
                IDictionary<string, CloudImportServiceOperation> serviceOps = uploadStorage.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
                // Keys are gathered first and removed in a second loop, so the dictionary is never
                // changed while it is being enumerated.
                foreach (KeyValuePair<string, WAMUploadManager.UploadFileEntryInfo> entry in uploadedFiles)
                {
                    if (entry.Value.expireTime < curTime)
                    {
                        CloudImportServiceOperation op;
                        // An expired file is kept while its import operation still expires after
                        // curTime. Example: a file that expired 5 minutes ago, in an import that
                        // expires 40 minutes from now, survives this run. It is removed on the
                        // first run after the operation lapses or is removed.
                        if (entry.Value.CloudImportToken != null &&
                            serviceOps.TryGetValue(entry.Value.CloudImportToken.ToString(), out op) &&
                            op.expireTime > curTime)
                            continue;
                        removeKeyList.Add(entry.Key.ToString());
                    }
                }
                foreach (String removeKey in removeKeyList)
                {
                    // The data store contents are abandoned before the tracking entry is dropped,
                    // so the entry still exists if AbandonData throws and the catch ends the pass.
                    DataStore.AbandonData(Util.Token.Parse(removeKey));
                    uploadedFiles.Remove(removeKey);

                    // In persistent storage mode each removal is followed by a 50 ms pause.
                    // Example: 100 expired entries add about 5 seconds to the run.
                    if (WebStorageUtil.PersistentStorageMode())
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception e)
            {
                Util.AppServerLogger.LogImportantException(e);
            }

            try
            {
                IDictionary<string, CloudImportServiceOperation> serviceOps = WebStorageUtil.GetWebStorage("<global>").GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
                // ToArray takes a snapshot of the keys, so removing operations inside the loop is
                // allowed. TryGetValue skips any key removed after the snapshot was taken.
                foreach (string key in serviceOps.Keys.ToArray())
                {
                    if (serviceOps.TryGetValue(key, out CloudImportServiceOperation serviceOp))
                    {
                        // An operation is cancelled only after its expiry is more than 60 minutes
                        // in the past. Because each access sets the expiry to now plus 120
                        // minutes, an operation nobody touches is cancelled about 180 minutes
                        // after its last access.
                        if (DateTime.UtcNow.Subtract(serviceOp.expireTime).TotalMinutes > 60)
                        {
                            try
                            {
                                // CancelExternalImport abandons the import's committed files. A
                                // failure is logged for this key only, and the loop moves on to
                                // the next operation.
                                CancelExternalImport(Util.Token.Parse(key));
                                serviceOps.Remove(key);
                            }
                            catch (Exception e)
                            {
                                Util.AppServerLogger.LogImportantException(e);
                            }
                        }
                    }
                    // This pause applies to every key, expired or not. Example: 200 operations in
                    // persistent mode take at least 10 seconds.
                    if (WebStorageUtil.PersistentStorageMode())
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception e)
            {
                Util.AppServerLogger.LogImportantException(e);
            }

            // Reached on every path, because both try blocks catch all exceptions; the next
            // Cleanup call can then run.
            Interlocked.Exchange(ref s_deleteCallbackRunning, 0);
        }

        /// <summary>
        /// Rebuilds the UploadedFiles dictionary from the upload list that WAMLogger keeps;
        /// Put(Stream) adds records to it through AddUploadSqlite. Every restored entry gets a
        /// fresh 90-minute expiry counted from now, whatever its earlier expiry was.
        /// </summary>
        public static void LoadFileFromSql()
        {
            try
            {
                IStateServer uploadStorage = WebStorageUtil.GetWebStorage("<global>");
                IDictionary<string, WAMUploadManager.UploadFileEntryInfo> uploadedFiles =
                    uploadStorage.GetDictionary<WAMUploadManager.UploadFileEntryInfo>(UPLOADED_FILES_KEY);
                List<WAMUploadManager.UploadFileEntryInfo> uploadLst = WAMLogger.GetUploadList();
                foreach (var fileEntryInfo in uploadLst)
                {
                    fileEntryInfo.expireTime = DateTime.UtcNow + timeoutValue;
                    // Add is used, so if it rejects a token that is already present, the exception
                    // is logged and the remaining entries of the list are not loaded.
                    uploadedFiles.Add(fileEntryInfo.Token.ToString(), fileEntryInfo);
                }
            }
            catch (Exception ex)
            {
                Util.AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Important,
                    Util.AppServerLogger.ErrorType.Generic);
            }
        }

        /// <summary>
        /// Does nothing for an unknown import token. Otherwise it collects file tokens from both
        /// the committed set and the upload set of this import, empties the committed set, and
        /// removes each file through RemoveFile. RemoveFile also drops the entry's log record and
        /// its dictionary entry.
        /// </summary>
        public static void CancelCloudImport(Util.Token cloudImportUploadToken)
        {
            List<Util.Token> tokensToRemove = new List<Util.Token>();
            IStateServer uploadStorage = WebStorageUtil.GetWebStorage("<global>");
            IDictionary<string, CloudImportServiceOperation> serviceOps = uploadStorage.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            if (!serviceOps.TryGetValue(cloudImportUploadToken.ToString(), out CloudImportServiceOperation serviceOp))
                return;
            // Tokens are copied into a list before the set is cleared, so the set is not
            // enumerated while it is being changed.
            foreach (var token in uploadStorage.GetSet(CLOUD_IMPORT_FILES_KEY + cloudImportUploadToken.ToString()))
                tokensToRemove.Add(Util.Token.Parse(token));
            uploadStorage.GetSet(CLOUD_IMPORT_FILES_KEY + cloudImportUploadToken.ToString()).Clear();
            foreach (var token in uploadStorage.GetSet(CLOUD_UPLOAD_FILES_KEY + cloudImportUploadToken.ToString()))
                tokensToRemove.Add(Util.Token.Parse(token));

            foreach (var token in tokensToRemove)
                RemoveFile(token);
        }


        // removes files whose timers have expired
        static void deleteUnusedCallbackFunc(object state)
        {
            DateTime curTime = DateTime.UtcNow;
            try
            {
                // iterates through all UploadFilEntryInfo objects
                foreach (string removeKey in
                    WebStorageUtil.GetWebStorage("<global>")
                        .GetDictionary<WAMUploadManager.UploadFileEntryInfo>(
                            UPLOADED_FILES_KEY)
                        .Where((entry) => entry.Value.expireTime < curTime)
                        .Select((kvp) => kvp.Key).ToList())
                {
                    // cleans up info
                    RemoveFile(Util.Token.Parse(removeKey));
                }
            }
            catch (Exception e)
            {
                Util.AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Important,
                    Util.AppServerLogger.ErrorType.Generic);
            }
        }

        /// <summary>
        /// Removes only the given session's entries that have already expired; entries that are
        /// still valid are kept. For each one it removes, in order, the log record, the data store
        /// contents and the dictionary entry. The comparison uses string equality, so a null
        /// sessionId matches entries whose sessionId is null.
        /// </summary>
        public static void DeleteSessionExternalImports(string sessionId)
        {
            try
            {
                IDictionary<string, WAMUploadManager.UploadFileEntryInfo> uploadedFiles =
                    WebStorageUtil.GetWebStorage("<global>")
                        .GetDictionary<WAMUploadManager.UploadFileEntryInfo>(UPLOADED_FILES_KEY);
                List<Util.Token> removeKeyList = new List<Util.Token>();
                foreach (KeyValuePair<string, WAMUploadManager.UploadFileEntryInfo> entry in uploadedFiles)
                {
                    if (entry.Value.sessionId == sessionId && entry.Value.expireTime < DateTime.UtcNow)
                        removeKeyList.Add(Util.Token.Parse(entry.Key));
                }

                foreach (Util.Token removeKey in removeKeyList)
                {
                    WAMLogger.RemoveUploadSqlite(removeKey.ToString());
                    DataStore.AbandonData(removeKey);
                    uploadedFiles.Remove(removeKey.ToString());

                    if (WebStorageUtil.PersistentStorageMode())
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception e)
            {
                Util.AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Important,
                    Util.AppServerLogger.ErrorType.Generic);
            }
        }

        /// <summary>
        /// Returns at once if a timer already exists. The period comes from the
        /// UploadManagerDeletionPeriodMinutes app setting. Example: "5" gives a 5-minute period and
        /// a first run 30 to 329 seconds after start, while "abc" or "0" falls back to 1 minute
        /// with a first run 30 to 89 seconds after start.
        /// </summary>
        public static void startInterval()
        {
            if (RemoveUnusedFilesTimer != null)
                return;

            //Allow operator to adjust frequency at which we check for uploaded files to delete
            int upload_period = DEFAULT_UPLOADMANAGER_DELETIONPERIOD_MINUTES;
            string upload_period_setting = ConfigurationManager.AppSettings[ConfigurationKeys.UploadManagerDeletionPeriodMinutes];
            if (!String.IsNullOrEmpty(upload_period_setting))
            {
                if (!Int32.TryParse(upload_period_setting, out upload_period) || upload_period <= 0)
                    upload_period = DEFAULT_UPLOADMANAGER_DELETIONPERIOD_MINUTES;
            }

            //semi random to avoid resonance
            int semi_random_delay = Convert.ToInt32(TimeSpan.FromSeconds(30 + new Random().Next() % (upload_period * 60)).TotalMilliseconds);

            int delete_period = Convert.ToInt32(TimeSpan.FromMinutes(upload_period).TotalMilliseconds);
            RemoveUnusedFilesCallback = new TimerCallback(deleteUnusedCallbackFunc);
            RemoveUnusedFilesTimer = new Util.TimerWrapper(
                RemoveUnusedFilesCallback, null, semi_random_delay, delete_period, "WAMUploadManager.RemoveUnusedFilesCallback");
        }

        /// <summary>
        /// Disposes the timer and then clears the field, so a later startInterval creates a new
        /// timer.
        /// </summary>
        public static void stopInterval()
        {
            if (RemoveUnusedFilesTimer != null)
            {
                RemoveUnusedFilesTimer.Dispose();
                RemoveUnusedFilesTimer = null;
            }
        }

        /// <summary>
        /// Order matters: DataStore must exist before startInterval arms a timer whose callback
        /// uses it.
        /// </summary>
        static WAMUploadManager()
        {
            InitializeDataStore();
            startInterval();
        }

        private static void InitializeDataStore()
        {
            DataStore = WAMDataStore.GetDataStore("import", "UploadedDataFile");
        }

        static string s_SaveDirectory = String.Empty;

        /// <summary>
        /// Computed on first use as the configured temp directory with "\Uploads" appended, then
        /// cached in s_SaveDirectory.
        /// </summary>
        static string getSaveDirectory()
        {
            if (String.IsNullOrEmpty(s_SaveDirectory))
            {
                s_SaveDirectory = WebAccessMobileConfig.Configuration.Instance.GetTempDirectoryPath() + "\\Uploads";
            }
            return s_SaveDirectory;
        }

        /// <summary>
        /// Needs an HTTP context with a session when sessionId is empty. The token is created
        /// first. The bytes go to a temp file that the data store receives. The entry is added to
        /// the dictionary only after SetFileContents succeeds, so a failed store leaves nothing
        /// tracked.
        /// </summary>
        public static Util.Token Put(byte[] data, string fileName, string sessionId, string mimeType)
        {
            Util.Token token = Util.TokenFactory.NextToken();

            if (String.IsNullOrEmpty(sessionId))
            {
                sessionId = HttpContext.Current.Session.SessionID;
            }

            // create the local temp file
            string savePath = TempFileManager.GetLocalTempFilePath();

            // create the UploadFileEntryInfo
            UploadFileEntryInfo info = new UploadFileEntryInfo()
            {
                sessionId = sessionId,
                fileName = fileName,
                Extension = Path.GetExtension(fileName),
                expireTime = DateTime.UtcNow + timeoutValue,
                mimeType = mimeType,
                Token = token,
                savePath = savePath
            };

            // create the content entry through the data store
            try
            {
                File.WriteAllBytes(savePath, data);
                DataStore.SetFileContents(info, savePath);
            }
            finally
            {
                // Runs whether SetFileContents succeeds or fails, so the savePath recorded in the
                // entry names a file that no longer exists once this method returns.
                File.Delete(savePath);
            }

            // add the content entry to the global state server for tracking
            WebStorageUtil.GetWebStorage("<global>")
                        .GetDictionary<WAMUploadManager.UploadFileEntryInfo>(UPLOADED_FILES_KEY).Add(token.ToString(), info);

            return token;
        }

        /// <summary>
        /// Copies the stream to a temp file, hands it to the data store, and then records the entry
        /// in the dictionary and in the log that LoadFileFromSql reads back. The stream is only
        /// read, not closed. Without an HTTP context, an empty sessionId stays as given.
        /// </summary>
        public static Util.Token Put(Stream inStream, string fileName, string sessionId, string mimeType)
        {
            Util.Token token = Util.TokenFactory.NextToken();

            if (String.IsNullOrEmpty(sessionId) && HttpContext.Current != null)
            {
                sessionId = HttpContext.Current.Session.SessionID;
            }

            // create the local temp file
            string savePath = TempFileManager.GetLocalTempFilePath();

            // create the UploadFileEntryInfo
            UploadFileEntryInfo info = new UploadFileEntryInfo()
            {
                sessionId = sessionId,
                fileName = fileName,
                Extension = Path.GetExtension(fileName),
                expireTime = DateTime.UtcNow + timeoutValue,
                mimeType = mimeType,
                Token = token,
                savePath = savePath
            };

            // create the content entry through the data store
            try
            {
                // transfer the data from the upload stream to the saved file
                const int blocksize = 512 * 1024;
                // block first holds the requested size and then the byte count returned by each
                // Read. Read may return fewer bytes than asked, so only that many are written.
                // Example: a 1.2 MB stream read in full blocks gives 524288, 524288, about 176000,
                // and then 0, which ends the loop.
                int block = blocksize;
                byte[] inBuff = new byte[block];
                using (FileStream outFile = File.OpenWrite(savePath))
                {
                    while ((block = inStream.Read(inBuff, 0, inBuff.Length)) > 0)
                    {
                        outFile.Write(inBuff, 0, block);
                    }
                }

                //complete the upload with the data store
                DataStore.SetFileContents(info, savePath);
            }
            finally
            {
                File.Delete(savePath);
            }

            // add the content entry to the global state server for tracking
            WebStorageUtil.GetWebStorage("<global>")
                        .GetDictionary<WAMUploadManager.UploadFileEntryInfo>(UPLOADED_FILES_KEY).Add(token.ToString(), info);

            //records the upload in the sqlite log
            WAMLogger.AddUploadSqlite(info);

            return token;
        }

        /// <summary>
        /// Hands the caller's file at path to the data store and deletes that file afterwards, even
        /// when SetFileContents fails. The caller's file is therefore consumed either way.
        /// </summary>
        public static Util.Token Put(string path, string fileName, string sessionId, string mimeType)
        {
            Util.Token token = Util.TokenFactory.NextToken();

            if (String.IsNullOrEmpty(sessionId) && HttpContext.Current != null)
            {
                sessionId = HttpContext.Current.Session.SessionID;
            }

            // create file info
            UploadFileEntryInfo info = new UploadFileEntryInfo()
            {
                sessionId = sessionId,
                fileName = fileName,
                Extension = Path.GetExtension(fileName),
                expireTime = DateTime.UtcNow + timeoutValue,
                mimeType = mimeType,
                Token = token,
                savePath = path
            };

            // add the content to the data store
            try
            {
                DataStore.SetFileContents(info, path);
            }
            finally
            {
                File.Delete(path);
            }

            // register the entry in global memory
            WebStorageUtil.GetWebStorage("<global>")
                    .GetDictionary<WAMUploadManager.UploadFileEntryInfo>(UPLOADED_FILES_KEY).Add(token.ToString(), info);

            return token;
        }

        public static Util.Token CreateFile(string sessionId, byte[] data)
        {
            // Uses the whole array.
            return CreateFile(sessionId, data, data.Length);
        }

        public static Util.Token CreateFile(string sessionId, byte[] data, int length)
        {
            return CreateFile(sessionId, data, length, String.Empty, String.Empty, String.Empty, TimeSpan.Zero);
        }

        /// <summary>
        /// An empty uploadToken means the file is not part of a cloud import; a non-empty one must
        /// name a registered operation, or the method throws before creating anything. An empty
        /// fileName is replaced by a new GUID string. A zero timeout means the 90-minute default.
        /// The bytes are passed directly to the data store, and the indexer assignment replaces any
        /// entry stored under the same token.
        /// </summary>
        public static Util.Token CreateFile(string sessionId, byte[] data,
            int length, string fileName, string mimeType, string uploadToken, TimeSpan timeout)
        {
            if (String.IsNullOrEmpty(fileName))
                fileName = Guid.NewGuid().ToString();

            if (String.IsNullOrEmpty(sessionId))
            {
                sessionId = HttpContext.Current.Session.SessionID;
            }

            //preprocess the file name to not allow illegal characters as the repository will reject it
            fileName = StringUtil.RemoveIllegalFileNameChar(fileName);

            IStateServer stateServer = WebStorageUtil.GetWebStorage("<global>");
            if (!String.IsNullOrEmpty(uploadToken) &&
                !stateServer.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS).ContainsKey(uploadToken))
                throw new InvalidOperationException("Import token does not correspond to an active import operation");

            if (timeout == TimeSpan.Zero)
                timeout = timeoutValue;

            if (length > data.Length)
                length = data.Length;


            Util.Token token = Util.TokenFactory.NextToken();


            // create the local temp file to be fed into the data store
            string savePath = TempFileManager.GetLocalTempFilePath();

            // create the upload file entry info
            UploadFileEntryInfo info = new UploadFileEntryInfo
            {
                sessionId = sessionId,
                fileName = fileName,
                Extension = Path.GetExtension(fileName),
                expireTime = DateTime.UtcNow + timeout,
                mimeType = mimeType,
                Token = token,
                CloudImportToken = Util.Token.Parse(uploadToken),
                savePath = savePath
            };

            // create the content entry through the data store
            DataStore.SetFileContents(info, data);

            // add the content entry to the global state server for tracking
            stateServer.GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY)[token.ToString()] = info;

            return token;
        }

        public static Util.Token WriteFile(Util.Token token, byte[] data)
        {
            return WriteFile(token, data, data.Length);
        }

        /// <summary>
        /// Supports chunked uploads. A null token creates a new file from this chunk and returns
        /// its token; later calls with that token append. The lookup also adds 15 seconds to the
        /// entry's expiry. The chunk is appended to the local copy, which is then handed back to
        /// the data store.
        /// </summary>
        public static Util.Token WriteFile(Util.Token token, byte[] data, int length)
        {
            if (token == null)
                return CreateFile(String.Empty, data, length);

            if (length > data.Length)
                length = data.Length;

            // wait for the file info
            UploadFileEntryInfo fileInfo = RetreiveFileInfo(token, TimeSpan.FromSeconds(15));
            if (fileInfo == null)
                throw new InvalidOperationException(String.Format(WebAccessMobileResources.StringTable.GetString("COULD_NOT_RETRIEVE_FILE_INFORMATION_FOR_TOKEN_X_FORMATTER"), token));

            // add to the file in the data store
            String localPath = DataStore.GetLocalFile(fileInfo);
            using (FileStream appender = new FileStream(localPath, FileMode.Append))
            {
                appender.Write(data, 0, length);
            }
            // The operation is read through the indexer, so it must still be registered. Its
            // expiry is rewritten only when that moves it forward by more than 60 seconds.
            // Example: with 119.5 minutes left the gain is 30 seconds and nothing is written; with
            // 118 minutes left the gain is 120 seconds and it is written.
            if (fileInfo.CloudImportToken != null)
            {
                IDictionary<string, CloudImportServiceOperation> operations = WebStorageUtil.GetWebStorage("<global>").GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
                CloudImportServiceOperation op = operations[fileInfo.CloudImportToken.ToString()];
                DateTime nextExpireTime = DateTime.UtcNow.Add(cloudImportTimeoutValue);
                if (nextExpireTime.Subtract(op.expireTime).TotalSeconds > 60)
                {
                    op.expireTime = nextExpireTime;
                    operations[fileInfo.CloudImportToken.ToString()] = op;
                }
            }
            DataStore.SetFileContents(fileInfo, localPath);

            return token;
        }

        public static System.IO.FileStream OpenFileStream(Util.Token token)
        {
            return OpenFileStream(token, TimeSpan.Zero);
        }

        /// <summary>
        /// Throws for an unknown token. A nonzero extendExpiredTime is added to the entry's expiry
        /// first. FileStream(path, FileMode.Open) opens with read/write access, and the caller must
        /// dispose the stream.
        /// </summary>
        public static System.IO.FileStream OpenFileStream(Util.Token token, TimeSpan extendExpiredTime)
        {
            UploadFileEntryInfo fileInfo = RetreiveFileInfo(token, extendExpiredTime);
            if (fileInfo == null)
                throw new InvalidOperationException(String.Format(WebAccessMobileResources.StringTable.GetString("COULD_NOT_RETRIEVE_FILE_INFORMATION_FOR_TOKEN_X_FORMATTER"), token));

            String localPath = DataStore.GetLocalFile(fileInfo);

            return new FileStream(localPath, FileMode.Open);
        }

        /// <summary>
        /// Adds to the current expiry, not to now. Example: an entry due in 10 minutes, extended by
        /// 30, is due in 40 minutes; an entry already 60 minutes overdue stays overdue after a
        /// 30-minute extension.
        /// </summary>
        public static void ExtendFileTimer(Util.Token token, TimeSpan extendExpiredTimer)
        {
            RetreiveFileInfo(token, extendExpiredTimer);
        }

        private static UploadFileEntryInfo RetreiveFileInfo(Util.Token token)
        {
            return RetreiveFileInfo(token, TimeSpan.Zero);
        }

        /// <summary>
        /// Returns null for an unknown token. A nonzero extension is written back to the
        /// dictionary. The local path is pinged only when the UseCloudFileStorage app setting is
        /// missing or empty.
        /// </summary>
        private static UploadFileEntryInfo RetreiveFileInfo(Util.Token token, TimeSpan extendExpiredTime)
        {
            UploadFileEntryInfo retValue = null;
            IDictionary<string, UploadFileEntryInfo> uploadedFiles =
                WebStorageUtil.GetWebStorage("<global>").GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY);
            if (uploadedFiles.TryGetValue(token.ToString(), out retValue))
            {
                if (extendExpiredTime != TimeSpan.Zero)
                {
                    retValue.expireTime += extendExpiredTime;
                    uploadedFiles[token.ToString()] = retValue;

                    // ping the data manager
                    if (String.IsNullOrEmpty(ConfigurationManager.AppSettings[ConfigurationKeys.UseCloudFileStorage]))
                    {
                        DataStore.PingLocalPath(token);
                    }
                }
            }
            return retValue;
        }

        /// <summary>
        /// Lazy: nothing is looked up until the result is enumerated, and each enumeration repeats
        /// the lookups. The output has one item per input token, in the same order, with null for
        /// tokens that are not tracked.
        /// </summary>
        public static IEnumerable<PublicFileInfo> RetrievePublicFileInfos(IEnumerable<Util.Token> tokens)
        {
            return RetreiveFileInfos(tokens).Select((info) => info == null ? null : new PublicFileInfo
            {
                FileName = info.fileName,
                Extension = info.Extension,
                MimeType = info.mimeType,
                FileToken = info.Token.ToString(),
            });
        }

        private static IEnumerable<UploadFileEntryInfo> RetreiveFileInfos(IEnumerable<Util.Token> tokens)
        {
            return RetreiveFileInfos(tokens, TimeSpan.Zero);
        }

        /// <summary>
        /// Iterator version of RetreiveFileInfo with the same extension and ping rules; it yields
        /// null for each unknown token instead of skipping it.
        /// </summary>
        private static IEnumerable<UploadFileEntryInfo> RetreiveFileInfos(IEnumerable<Util.Token> tokens, TimeSpan extendExpiredTime)
        {
            IStateServer storage = WebStorageUtil.GetWebStorage("<global>");
            IDictionary<string, UploadFileEntryInfo> uploadedFiles =
                storage.GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY);
            foreach (Util.Token token in tokens)
            {
                UploadFileEntryInfo retValue = null;
                if (uploadedFiles.TryGetValue(token.ToString(), out retValue))
                {
                    if (extendExpiredTime != TimeSpan.Zero)
                    {
                        retValue.expireTime += extendExpiredTime;
                        uploadedFiles[token.ToString()] = retValue;

                        // ping the data manager
                        if (String.IsNullOrEmpty(ConfigurationManager.AppSettings[ConfigurationKeys.UseCloudFileStorage]))
                        {
                            DataStore.PingLocalPath(token);
                        }
                    }
                }
                yield return retValue;
            }
        }

        /// <summary>
        /// Needs an HTTP context with a session when sessionId is empty. savePath is left unset
        /// here; the data store is given the path and isCopy to decide how it takes the file.
        /// </summary>
        public static Util.Token Put(string fullPath, string fileName, string sessionId, bool isCopy, string mimeType)
        {
            Util.Token token = Util.TokenFactory.NextToken();

            if (String.IsNullOrEmpty(sessionId))
            {
                sessionId = HttpContext.Current.Session.SessionID;
            }

            // create file info
            new FileInfo(fullPath);
            UploadFileEntryInfo info = new UploadFileEntryInfo()
            {
                sessionId = sessionId,
                Token = token,
                fileName = fileName,
                Extension = Path.GetExtension(fileName),
                expireTime = DateTime.UtcNow + timeoutValue,
                mimeType = mimeType
            };

            // add the file to the datastore; the datastore will take care of local disk temp file moves or as holding it in memory
            DataStore.SetFileContents(info, fullPath, isCopy);

            // add the file storage info to the global datastore state-tracking dictionary
            WebStorageUtil.GetWebStorage("<global>").GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY).Add(token.ToString(), info);

            return token;
        }
        /// <summary>
        /// Returns null for a null or unknown token, and does not change the expiry.
        /// </summary>
        public static UploadFileEntryInfo GetFileInfo(Util.Token token)
        {
            if (token == null)
                return null;

            var fileProperties =
                    WebStorageUtil.GetWebStorage("<global>").GetDictionary<WAMUploadManager.UploadFileEntryInfo>(UPLOADED_FILES_KEY);
            if (fileProperties.ContainsKey(token.ToString()))
            {
                return fileProperties[token.ToString()];
            }
            return null;
        }

        /// <summary>
        /// Reserves a path for a file the caller writes afterwards; nothing is stored in the data
        /// store here. The name sessionId_token_fileName must resolve inside the Uploads directory.
        /// The trailing separator on the prefix stops a sibling folder such as "UploadsX" from
        /// passing the check. Add rejects a token that is already tracked.
        /// </summary>
        public static string PutWithToken(Util.Token token, string fileName, string sessionId, string mimeType)
        {
            if (String.IsNullOrEmpty(sessionId))
            {
                sessionId = HttpContext.Current.Session.SessionID;
            }
            String saveDirectory = getSaveDirectory();
            String savePath = Path.Combine(saveDirectory, sessionId + "_" + token + "_" + fileName);
            String fullSaveDirectory = Path.GetFullPath(saveDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Example: a fileName of "..\..\x.txt" resolves to a path outside the Uploads
            // directory, so the prefix test fails and the method throws before anything is
            // registered.
            if (!Path.GetFullPath(savePath).StartsWith(fullSaveDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid file name: " + fileName);
            TempFileManager.AddPath(savePath);
            WAMUploadManager.UploadFileEntryInfo newFile = new WAMUploadManager.UploadFileEntryInfo();
            newFile.sessionId = sessionId;
            newFile.savePath = savePath;
            newFile.fileName = fileName;
            newFile.Extension = Path.GetExtension(fileName);
            newFile.expireTime = DateTime.UtcNow + timeoutValue;
            newFile.mimeType = mimeType;
            newFile.Token = token;
            WebStorageUtil.GetWebStorage("<global>").GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY).Add(token.ToString(), newFile);

            return savePath;
        }

        /// <summary>
        /// Copies or moves fullPath to savePath. FileInfo.CopyTo and MoveTo without an overwrite
        /// flag throw if savePath already exists.
        /// </summary>
        public static void ChangeName(String fullPath, String savePath, bool isCopy)
        {
            FileInfo file = new FileInfo(fullPath);
            if (isCopy)
            { file.CopyTo(savePath); }
            else
            {
                file.MoveTo(savePath);
            }
        }

        /// <summary>
        /// Returns "Electronic" for an unknown token. Because it goes through GetFilePath, it also
        /// resets the file's expiry and may fetch a local copy.
        /// </summary>
        public static string GetFileType(Util.Token token, string conversionList)
        {
            string path = GetFilePath(token);
            if (path == null)
            {
                return "Electronic";
            }
            string filetype = FileImportType.GetDocumentType(path, conversionList);
            return filetype;
        }

        /// <summary>
        /// For an unknown token it returns null with mimeType null. Otherwise it reads the whole
        /// local copy into memory and leaves the expiry unchanged.
        /// </summary>
        public static Byte[] GetBytes(Util.Token token, out string mimeType)
        {
            mimeType = null;
            UploadFileEntryInfo retValue;
            IStateServer stateServer = WebStorageUtil.GetWebStorage("<global>");
            IDictionary<string, UploadFileEntryInfo> fileProperties = stateServer.GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY);

            if (!fileProperties.TryGetValue(token.ToString(), out retValue))
            {
                return null;
            }
            mimeType = retValue.mimeType;
            return System.IO.File.ReadAllBytes(DataStore.GetLocalFile(retValue));
        }

        /// <summary>
        /// Resets the expiry to now plus 90 minutes rather than adding to it. If the file belongs
        /// to a cloud import that is still registered, that operation's expiry is reset to now plus
        /// 120 minutes as well. Returns null for an unknown token.
        /// </summary>
        public static String GetFilePath(Util.Token token)
        {
            // try to retrieve the file properties from the state server
            UploadFileEntryInfo retValue;
            IStateServer stateServer = WebStorageUtil.GetWebStorage("<global>");
            IDictionary<string, UploadFileEntryInfo> fileProperties = stateServer.GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY);

            if (fileProperties.TryGetValue(token.ToString(), out retValue))
            {
                retValue.expireTime = DateTime.UtcNow.Add(timeoutValue);
                fileProperties[token.ToString()] = retValue;

                if (retValue.CloudImportToken != null)
                {
                    IDictionary<string, CloudImportServiceOperation> operations = stateServer.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
                    if (operations.ContainsKey(retValue.CloudImportToken.ToString()))
                    {
                        CloudImportServiceOperation op = operations[retValue.CloudImportToken.ToString()];
                        op.expireTime = DateTime.UtcNow.Add(cloudImportTimeoutValue);
                        operations[retValue.CloudImportToken.ToString()] = op;
                    }
                }

                // pull the local copy of the data file if necessary and get the path reference
                return DataStore.GetLocalFile(retValue);
            }

            return null;
        }

        /// <summary>
        /// Returns null for an unknown token; the name is the one stored at registration, after any
        /// cleaning done there.
        /// </summary>
        public static String GetFileName(Util.Token token)
        {
            UploadFileEntryInfo retValue;
            if (WebStorageUtil.GetWebStorage("<global>").GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY).TryGetValue(token.ToString(), out retValue))
            {
                return retValue.fileName;
            }
            return null;
        }

        /// <summary>
        /// Path.GetFileNameWithoutExtension returns null for null, so an unknown token gives null.
        /// </summary>
        public static String GetFileNameWithoutExtension(Util.Token token)
        {
            return Path.GetFileNameWithoutExtension(GetFileName(token));
        }

        /// <summary>
        /// Returns the stored extension for a known token and falls back to the local file path's
        /// extension otherwise.
        /// </summary>
        public static String GetFileExt(Util.Token token)
        {
            UploadFileEntryInfo retValue;
            if (WebStorageUtil.GetWebStorage("<global>").GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY).TryGetValue(token.ToString(), out retValue))
            {
                return retValue.Extension;
            }
            return Path.GetExtension(GetFilePath(token));
        }

        // primarily used for worker tasks
        public static FileStream OpenFileReadStream(Util.Token token)
        {
            UploadFileEntryInfo entry = RetreiveFileInfo(token);
            if (entry == null)
            {
                return null;
            }
            return new FileStream(DataStore.GetLocalFile(entry), FileMode.Open, FileAccess.Read);
        }

        public static String GetMimeType(Util.Token token)
        {
            UploadFileEntryInfo retValue;
            if (WebStorageUtil.GetWebStorage("<global>").GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY)
                .TryGetValue(token.ToString(), out retValue))
            {
                return retValue.mimeType;
            }
            return null;
        }

        /// <summary>
        /// An unknown token counts as success. Otherwise it removes the log record, the dictionary
        /// entry and the data store contents in that order. Any exception is logged as critical and
        /// reported as false.
        /// </summary>
        public static bool RemoveFile(Util.Token token)
        {
            try
            {
                UploadFileEntryInfo entry;
                IDictionary<string, UploadFileEntryInfo> uploadedFiles = WebStorageUtil.GetWebStorage("<global>").GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY);
                if (!uploadedFiles.TryGetValue(token.ToString(), out entry))
                    return true;
                WAMLogger.RemoveUploadSqlite(token.ToString());
                uploadedFiles.Remove(token.ToString());
                DataStore.AbandonData(token);
                return true;
            }
            catch (Exception e)
            {
                Util.AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical,
                    Util.AppServerLogger.ErrorType.Service);
                return false;
            }
        }

        public static void SetFileContents(IStoredContent entry, String path)
        {
            DataStore.SetFileContents(entry, path);
        }

        public static void SetFileContents(IStoredContent entry, Byte[] data)
        {
            DataStore.SetFileContents(entry, data);
        }

        public static String GetLocalFile(IStoredContent entry)
        {
            return DataStore.GetLocalFile(entry);
        }

        // primarily used for cleaning up global map of files
        public static void RemoveSessionFiles(String sessionId)
        {
            try
            {
                IDictionary<string, UploadFileEntryInfo> uploadedFiles =
                    WebStorageUtil.GetWebStorage("<global>").GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY);
                List<Util.Token> removeKeyList = new List<Util.Token>();
                foreach (KeyValuePair<string, UploadFileEntryInfo> entry in uploadedFiles)
                {
                    if (entry.Value.sessionId == sessionId && entry.Value.expireTime < DateTime.UtcNow)
                        removeKeyList.Add(Util.Token.Parse(entry.Key));
                }

                foreach (Util.Token removeKey in removeKeyList)
                {
                    WAMLogger.RemoveUploadSqlite(removeKey.ToString());
                    DataStore.AbandonData(removeKey);
                    uploadedFiles.Remove(removeKey.ToString());

                    if (WebStorageUtil.PersistentStorageMode())
                    {
                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception e)
            {
                Util.AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical,
                    Util.AppServerLogger.ErrorType.Generic);
            }
        }

        /// <summary>
        /// TryEnter does not wait. If another thread holds the lock, the token is not queued and
        /// false is returned. Needs HttpContext.Current; any exception also gives false. Tokens
        /// stay queued under this request until DelayedDelete is called for it.
        /// </summary>
        static public bool RemoveEntryDelayed(Util.Token token)
        {
            if (!Monitor.TryEnter(DelayedDeletions))
                return false;
            try
            {
                HttpRequest request = HttpContext.Current.Request;
                if (!DelayedDeletions.ContainsKey(request))
                    DelayedDeletions[request] = new DelayedFileDeletion();
                return DelayedDeletions[request].Add(token);
            }
            catch
            {
                return false;
            }
            finally
            {
                Monitor.Exit(DelayedDeletions);
            }
        }

        /// <summary>
        /// Runs and discards the current request's queue. It returns false when nothing was queued,
        /// when the lock is busy, or when the request cannot be read.
        /// </summary>
        static public bool DelayedDelete()
        {
            if (!Monitor.TryEnter(DelayedDeletions))
                return false;
            try
            {
                HttpRequest request = HttpContext.Current.Request;
                bool retVal = false;
                if (DelayedDeletions.ContainsKey(request))
                {
                    retVal = DelayedDeletions[request].Delete();
                    DelayedDeletions.Remove(request);
                }
                return retVal;
            }
            catch
            {
                return false;
            }
            finally
            {
                Monitor.Exit(DelayedDeletions);
            }
        }

        /// <summary>
        /// Creates a CloudImport operation, and returns its unique Token.
        /// </summary>
        /// <returns>The CloudImport operation Token</returns>
        public static string RegisterExternalImport(string sessionId, string repositoryName, int folderId)
        {
            Util.Token uploadToken = Util.TokenFactory.NextToken();
            CloudImportServiceOperation op = new CloudImportServiceOperation()
            {
                repositoryName = repositoryName,
                folderId = folderId,
                importToken = uploadToken.ToString(),
                sessionId = sessionId,
                expireTime = DateTime.UtcNow.Add(cloudImportTimeoutValue),
            };

            IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary =
                WebStorageUtil.GetWebStorage("<global>").GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            uploadedFilesDictionary[uploadToken.ToString()] = op;
            return uploadToken.ToString();
        }

        /// <summary>
        /// Throws for an unknown import token; reading the folder also counts as an access and
        /// resets the expiry.
        /// </summary>
        public static int GetExternalImportFolderId(Util.Token importToken)
        {
            IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary =
                WebStorageUtil.GetWebStorage("<global>").GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            CloudImportServiceOperation op;
            if (!uploadedFilesDictionary.TryGetValue(importToken.ToString(), out op))
                throw new InvalidOperationException(WebAccessMobileResources.StringTable.GetString("ERR_IMPORT_TOKEN_INVALID"));

            op.expireTime = DateTime.UtcNow.Add(cloudImportTimeoutValue);
            uploadedFilesDictionary[importToken.ToString()] = op;

            return op.folderId;
        }

        /// <summary>
        /// Throws for an unknown import token; it replaces the stored progress and resets the
        /// expiry.
        /// </summary>
        public static void SetExternalImportProgress(Util.Token importToken, UploadFileProgressData progress)
        {
            IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary =
                WebStorageUtil.GetWebStorage("<global>").GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            CloudImportServiceOperation op;
            if (!uploadedFilesDictionary.TryGetValue(importToken.ToString(), out op))
                throw new InvalidOperationException(WebAccessMobileResources.StringTable.GetString("ERR_IMPORT_TOKEN_INVALID"));

            op.expireTime = DateTime.UtcNow.Add(cloudImportTimeoutValue);
            op.progress = progress;
            uploadedFilesDictionary[importToken.ToString()] = op;
        }

        /// <summary>
        /// Throws for an unknown import token; returns the last progress stored, or null if none
        /// was ever set, and resets the expiry.
        /// </summary>
        public static UploadFileProgressData GetExternalImportProgress(Util.Token importToken)
        {
            IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary =
                WebStorageUtil.GetWebStorage("<global>").GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            CloudImportServiceOperation op;
            if (!uploadedFilesDictionary.TryGetValue(importToken.ToString(), out op))
                throw new InvalidOperationException(WebAccessMobileResources.StringTable.GetString("ERR_IMPORT_TOKEN_INVALID"));

            op.expireTime = DateTime.UtcNow.Add(cloudImportTimeoutValue);
            uploadedFilesDictionary[importToken.ToString()] = op;

            return op.progress;
        }

        /// <summary>
        /// A null importToken makes this a no-op. Otherwise the file token joins the import's
        /// committed set, which CancelExternalImport, FinishExternalImport and
        /// GetExternalImportFileTokens read; the operation's counter is incremented and its expiry
        /// reset.
        /// </summary>
        public static void CommitFile(Util.Token token, Util.Token importToken)
        {
            if (importToken != null)
            {
                IStateServer uploadStorage = WebStorageUtil.GetWebStorage("<global>");
                uploadStorage.GetSet(CLOUD_IMPORT_FILES_KEY + importToken.ToString()).Add(token.ToString());
                IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary = uploadStorage.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
                CloudImportServiceOperation op;
                if (!uploadedFilesDictionary.TryGetValue(importToken.ToString(), out op))
                    throw new InvalidOperationException(WebAccessMobileResources.StringTable.GetString("ERR_IMPORT_TOKEN_INVALID"));

                op.expireTime = DateTime.UtcNow.Add(cloudImportTimeoutValue);
                op.uploadedFiles += 1;
                uploadedFilesDictionary[importToken.ToString()] = op;
            }
        }

        /// <summary>
        /// Throws for an unknown import token. Returns a copied array of the committed tokens and
        /// leaves the expiry unchanged.
        /// </summary>
        public static Util.Token[] GetExternalImportFileTokens(Util.Token importToken)
        {
            IStateServer uploadStorage = WebStorageUtil.GetWebStorage("<global>");
            IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary = uploadStorage.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            CloudImportServiceOperation op;
            if (!uploadedFilesDictionary.TryGetValue(importToken.ToString(), out op))
                throw new InvalidOperationException(WebAccessMobileResources.StringTable.GetString("ERR_IMPORT_TOKEN_INVALID"));

            ISet<string> tokens = uploadStorage.GetSet(CLOUD_IMPORT_FILES_KEY + importToken.ToString());
            List<Util.Token> retVal = new List<Util.Token>();
            foreach (var key in tokens)
                retVal.Add(Util.Token.Parse(key));
            return retVal.ToArray();
        }

        /// <summary>
        /// Compares the raw string against the dictionary keys without parsing, and does not
        /// refresh the expiry.
        /// </summary>
        public static bool CheckExternalImportFileToken(string importToken)
        {
            IStateServer stateServer = WebStorageUtil.GetWebStorage("<global>");
            IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary = stateServer.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            return uploadedFilesDictionary.ContainsKey(importToken);
        }

        /// <summary>
        /// No-op for an unknown token. It removes the operation, then for each committed file drops
        /// the log record and abandons the data store contents. The UploadedFiles entries
        /// themselves are left to the expiry sweeps.
        /// </summary>
        public static void CancelExternalImport(Util.Token importToken)
        {
            List<Util.Token> tokensToRemove = new List<Util.Token>();
            IStateServer uploadStorage = WebStorageUtil.GetWebStorage("<global>");
            IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary = uploadStorage.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            if (!uploadedFilesDictionary.TryGetValue(importToken.ToString(), out CloudImportServiceOperation op))
                return;
            uploadedFilesDictionary.Remove(importToken.ToString());
            ISet<string> tokens = uploadStorage.GetSet(CLOUD_IMPORT_FILES_KEY + importToken.ToString());
            foreach (var key in tokens)
                tokensToRemove.Add(Util.Token.Parse(key));
            tokens.Clear();

            // Do some cleanup
            foreach (Util.Token token in tokensToRemove)
            {
                WAMLogger.RemoveUploadSqlite(token.ToString());
                DataStore.AbandonData(token);
            }
        }

        /// <summary>
        /// No-op for an unknown token. It removes the operation and detaches its committed files by
        /// clearing their CloudImportToken, so WriteFile and GetFilePath no longer look the
        /// operation up for them. The files stay tracked under their normal expiry.
        /// </summary>
        public static void FinishExternalImport(Util.Token importToken)
        {
            IStateServer uploadStorage = WebStorageUtil.GetWebStorage("<global>");
            IDictionary<string, CloudImportServiceOperation> uploadedFilesDictionary = uploadStorage.GetDictionary<CloudImportServiceOperation>(CLOUD_IMPORT_SERVICE_OPERATIONS);
            if (!uploadedFilesDictionary.TryGetValue(importToken.ToString(), out CloudImportServiceOperation op))
                return;

            uploadedFilesDictionary.Remove(importToken.ToString());
            ISet<string> tokens = uploadStorage.GetSet(CLOUD_IMPORT_FILES_KEY + importToken.ToString());
            IDictionary<string, WAMUploadManager.UploadFileEntryInfo> UploadedFilesList = uploadStorage.GetDictionary<UploadFileEntryInfo>(UPLOADED_FILES_KEY);
            foreach (var key in tokens)
            {
                if (UploadedFilesList.ContainsKey(key))
                {
                    UploadFileEntryInfo info = UploadedFilesList[key];
                    info.CloudImportToken = null;
                    UploadedFilesList[key] = info;
                }
            }

            tokens.Clear();
        }
    }
}
