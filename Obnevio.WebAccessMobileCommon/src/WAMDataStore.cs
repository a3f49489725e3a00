/*
 * Keeps a local working copy of stored content for each token and, depending on configuration,
 * either keeps it only on local disk or also uploads it to Amazon S3. GetDataStore picks the
 * implementation from the UseCloudFileStorage app setting. Both implementations put the working
 * copy at the same path, built by GetLocalPath from the temp directory, localPrefix and the token,
 * and register files with TempFileManager. The cloud store stores objects under
 * DataStore/storagePrefix/token and downloads them into that local path on demand. Its static ETag
 * map, shared by every CloudDataStore instance, lets a read skip the download while the local copy
 * still matches; each upload or abandon clears the token's ETag so the next read fetches again.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.IO;
using System.Net;
using System.Collections.Concurrent;
using static Obnevio.WebAccessMobileCommon.Util.AppServerLogger;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileConfig.Util;
using System.Configuration;
using Configuration = Obnevio.WebAccessMobileConfig.Configuration;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon
{
    [Serializable]
    public abstract class WAMDataStore
    {
        /// <summary>
        /// Set by each constructor; it names the subfolder under the temp directory, so stores
        /// built with different prefixes never share working files.
        /// </summary>
        protected string localPrefix;
        private bool checkedPathExistance;

        public abstract string GetLocalFile(IStoredContent entry);

        /// <summary>
        /// When keepOriginal is false the implementation may take over the file at path by moving
        /// it or handing it to temp cleanup; when true the caller's file is left in place.
        /// </summary>
        public abstract void SetFileContents(IStoredContent entry, string path, bool keepOriginal);

        public abstract void SetFileContents(IStoredContent entry, byte[] data);

        public abstract void AbandonData(Token t);

        public static WAMDataStore GetDataStore(string localPrefix, string storagePrefix)
        {
            WAMDataStore result;
            // False is passed as the fallback to the parser, so the local store is chosen unless
            // the setting asks for cloud storage; storagePrefix is only used by the cloud store.
            if (StringUtil.GetBooleanValue(ConfigurationManager.AppSettings["UseCloudFileStorage"], false))
            {
                result = new CloudDataStore(localPrefix, storagePrefix);
            }
            else
            {
                result = new LocalDataStore(localPrefix);
            }
            return result;
        }

        public void SetFileContents(IStoredContent entry, string path)
        {
            // Defaults to not keeping the source, so the caller's file is moved (local) or handed
            // to temp cleanup (cloud).
            this.SetFileContents(entry, path, false);
        }

        // Abstract these out, we need them in each implementation
        protected void AbondonLocalData(Token t)
        {
            AppServerLogger.TraceMessage("AbondonLocalData " + t.ToString());
            string filePath = this.GetLocalPath(t);
            try
            {
                // File.Delete does not throw for a missing file, and any other failure is logged
                // rather than rethrown, so abandoning never propagates an I/O error.
                File.Delete(filePath);
                TempFileManager.RemovePath(filePath);
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical);
            }
        }
        protected string GetLocalPath(Token t)
        {
            // Directory.CreateDirectory does nothing when the folder exists, so every call ensures
            // it. Example: temp path C:\Temp, prefix "doc", token text "abc" gives
            // C:\Temp\doc\abc.tmp.
            var dirPath = Configuration.Instance.GetTempDirectoryPath() + "\\" + this.localPrefix;
            Directory.CreateDirectory(dirPath);
            string retPath = dirPath + "\\" + t.ToString() + ".tmp";
            return retPath;
        }

        public void PingLocalPath(Token t)
        {
            // Uses the same path the stores read and write, so it refers to the file GetLocalFile
            // returns.
            TempFileManager.PingPath(GetLocalPath(t));
        }
    }

    [Serializable]
    class LocalDataStore : WAMDataStore
    {
        public LocalDataStore(string localPrefix)
        {
            this.localPrefix = localPrefix;
        }

        public override string GetLocalFile(IStoredContent entry)
        {
            AppServerLogger.TraceMessage("LocalDataStore.GetLocalFile " + entry.Token.ToString());
            // Returns the path whether or not a file is there yet.
            return GetLocalPath(entry.Token);
        }

        public override void SetFileContents(IStoredContent entry, string path, bool keepOrig)
        {
            AppServerLogger.TraceMessage("LocalDataStore.SetFileContents " + entry.Token.ToString());
            string myPath = GetLocalPath(entry.Token);
            if (keepOrig)
            {
                // An existing destination is replaced.
                File.Copy(path, myPath, true);
            }
            else
            {
                // The local file itself (an append) stays where it is.
                if (path != myPath)
                {
                    // File.Move throws when the destination exists, so an old copy is removed
                    // first; when path is already the destination, nothing is deleted.
                    File.Delete(myPath);
                }
                File.Move(path, myPath);
            }
            // Registered in both branches so the working copy is tracked for temp cleanup.
            TempFileManager.AddPath(myPath);
        }

        public override void SetFileContents(IStoredContent entry, byte[] data)
        {
            // WriteAllBytes replaces any existing working copy.
            File.WriteAllBytes(GetLocalPath(entry.Token), data);
        }

        public override void AbandonData(Token t)
        {
            AbondonLocalData(t);
        }
    }

    [Serializable]
    class CloudDataStore : WAMDataStore
    {
        /// <summary>
        /// Middle part of every S3 key this instance builds.
        /// </summary>
        private string storagePrefix;
        // ETags of the local copies
        protected static ConcurrentDictionary<Token, string> localFileEtags = new ConcurrentDictionary<Token,string>();
        /// <summary>
        /// Filled on the first GetBucketName call and reused afterwards.
        /// </summary>
        private static string S3BucketName = null;

        public CloudDataStore(string localPrefix, string storagePrefix)
        {
            this.localPrefix = localPrefix;
            this.storagePrefix = storagePrefix;
        }

        public override string GetLocalFile(IStoredContent entry)
        {
            AppServerLogger.TraceMessage(string.Format("CloudDataStore.GetLocalFile {0}", entry.Token));
            // Checked in the finally block: any path that does not set it removes the local file.
            bool success = false;
            var localFilePath = GetLocalPath(entry.Token);
            try
            {
                var request = new GetObjectRequest
                {
                    BucketName = GetBucketName(),
                    Key = MakeS3Key(entry.Token)
                };
                string localEtag = null;
                // A conditional request is made only when an ETag is known and the file is still
                // on disk; if the file was deleted, a full download follows even though the ETag
                // remains.
                if (localFileEtags.TryGetValue(entry.Token, out localEtag) && File.Exists(localFilePath))
                {
                    // Use Localfile and don't download if it has the same Etag as the server
                    request.EtagToNotMatch = localEtag;
                }
                try
                {
                    using (var s3Client = ConnectToS3())
                    using (GetObjectResponse response = s3Client.GetObject(request))
                    {
                        // Overwrites the working copy with the downloaded object.
                        response.WriteResponseStreamToFile(localFilePath);
                        TempFileManager.AddPath(localFilePath);
                        success = true;
                        // Remembers the server ETag for the next conditional request.
                        localFileEtags[entry.Token] = response.ETag;
                        return localFilePath;
                    }
                }
                catch (AmazonS3Exception exception)
                {
                    // The server copy still matches the local one, so the existing file is
                    // returned unchanged.
                    if (exception.ErrorCode.Equals("NotModified"))
                    {
                        success = true;
                        return localFilePath;
                    }
                    AppServerLogger.LogException(exception, WAMLoggingOptions.LogLevel.Critical,
                        AppServerLogger.ErrorType.Service, "Method: GetLocalFile");
                    throw;
                }
            }
            catch (Amazon.Runtime.AmazonServiceException se)
            {
                // AmazonS3Exception derives from AmazonServiceException, so errors rethrown above
                // also arrive here; a missing object yields null, and the finally block removes
                // any local copy.
                if (se.StatusCode == HttpStatusCode.NotFound)
                {
                    return null;
                }
                throw;
            }
            finally
            {
                // Removes a partial or stale download so a later call cannot reuse it.
                if (!success && localFilePath != null)
                {
                    File.Delete(localFilePath);
                }
            }
        }

        public override void SetFileContents(IStoredContent entry, string path, bool keepOrig)
        {
            AppServerLogger.TraceMessage(string.Format("CloudDataStore.SetFileContents {0}", entry.Token));
            // The object's content type comes from the entry's MIME type.
            var request = new PutObjectRequest
            {
                BucketName = GetBucketName(),
                Key = MakeS3Key(entry.Token),
                FilePath = path,
                ContentType = entry.mimeType
            };
            using (var s3Client = ConnectToS3())
            {
                var response = s3Client.PutObject(request);
                // The local copy no longer matches the uploaded object, so its ETag is dropped and
                // the next GetLocalFile downloads again.
                string oldEtag;
                localFileEtags.TryRemove(entry.Token, out oldEtag);
                if (!keepOrig)
                {
                    // The uploaded source is left for temp cleanup instead of being deleted here.
                    TempFileManager.AddPath(path);
                }
            }
        }

        public override void SetFileContents(IStoredContent entry, byte[] data)
        {
            // Bytes are staged in a temp file and uploaded through the overload that does not keep
            // the original, so the staging file goes to temp cleanup.
            var path = TempFileManager.GetLocalTempFilePath();
            File.WriteAllBytes(path, data);
            SetFileContents(entry, path);
        }

        public override void AbandonData(Token t)
        {
            // Local copy and ETag are removed before the remote delete, so they are gone even if
            // that delete throws.
            AbondonLocalData(t);
            string etag;
            localFileEtags.TryRemove(t, out etag);
            using (var s3Client = ConnectToS3())
            {
                var delRequest = new DeleteObjectRequest
                {
                    BucketName = GetBucketName(),
                    Key = MakeS3Key(t)
                };
                s3Client.DeleteObject(delRequest);
            }
        }

        private string MakeS3Key(Token t)
        {
            // Example: prefix "docs", token text "abc" gives DataStore/docs/abc; the token text
            // also names the local file.
            string retKey = "DataStore/" + storagePrefix + "/" + t.ToString();
            return retKey;
        }

        public static string GetBucketName()
        {
            // The setting is read once; a missing or empty value falls back to a fixed bucket
            // name.
            if (S3BucketName == null)
            {
                var bucketConfig = ConfigurationManager.AppSettings["S3Bucket"];
                if (string.IsNullOrEmpty(bucketConfig))
                {
                    S3BucketName = "mobiledatastore";
                }
                else
                {
                    S3BucketName = bucketConfig;
                }
            }
            return S3BucketName;
        }

        public static AmazonS3Client ConnectToS3()
        {
            // Builds a new client on each call; every caller here disposes it with a using block.
            return AWSClient.GetAmazonS3Client(WebStorageUtil.GetDynamoDBConfigSettings());
        }
    }
}
