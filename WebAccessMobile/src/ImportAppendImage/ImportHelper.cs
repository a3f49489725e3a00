/*
 * Writes one uploaded import entry into a repository document and then removes the entry's local
 * files. If TextPath or TextLocPath is empty, the image goes through DocumentImporter and the
 * document is saved. Otherwise a new page is appended after the last one, and its image, text and
 * location parts are streamed in one by one. Each temporary file is then deleted, and a failed
 * delete does not fail the import.
 */
using System.IO;
using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.ImportAppendImage
{
    class ImportHelper
    {
        /// <summary>
        /// Only when both TextPath and TextLocPath are non-empty is the entry treated as an OCR
        /// page. An exception from either import path reaches the caller before any delete runs, so
        /// on failure the temporary files stay on disk.
        /// </summary>
        public static void ImportToLF(ImportEntry importEntry, DocumentInfo document)
        {
            // This is not an Ocr Result
            if (string.IsNullOrEmpty(importEntry.TextPath) || string.IsNullOrEmpty(importEntry.TextLocPath))
            {
                DocumentImporter docImporter = new DocumentImporter();
                docImporter.Document = document;
                docImporter.ImportImages(importEntry.ImagePath); 
                ((ObnevioObject)document).Save();
            }
            else//This is an OCR result
            {
                ImportToLFS(document, importEntry.ImagePath, importEntry.TextPath, importEntry.TextLocPath);
            }

            // Each delete has its own try, so a failure on one file does not stop the others.
            // File.Delete does not throw for a file that is already gone, so paths that
            // ImportTextAndLoc removed earlier cause no error.
            try
            {
                if (!string.IsNullOrEmpty(importEntry.ImagePath))
                    File.Delete(importEntry.ImagePath);
            }
            catch { }
            try
            {
                if (!string.IsNullOrEmpty(importEntry.TextPath))
                    File.Delete(importEntry.TextPath);
            }
            catch { }
            try
            {
                if (!string.IsNullOrEmpty(importEntry.TextLocPath))
                    File.Delete(importEntry.TextLocPath);
            }
            catch { }
        }


        #region "import methods"

        /// <summary>
        /// Inserts the new page at PageCount + 1, after the last existing page, so a document with
        /// 3 pages gets page 4, and then fills it. Any exception is logged at Important level and
        /// rethrown with throw, which keeps the original stack trace and skips ImportToLF's
        /// cleanup.
        /// </summary>
        private static void ImportToLFS(DocumentInfo doc, string imagePath, string textPath, string locPath)
        {
            try
            {
                AppServerLogger
                .TraceMethod($"ImportToLFS start[{doc.Id},{imagePath},{textPath},{locPath}]"
                    , AppServerLogger.MethodProgress.Start, nameof(ImportToLFS));
                int existingPageCount = doc.PageCount;
                PageInfo pageInfo = doc.InsertPage(existingPageCount + 1);
                ImportOCRedPage(pageInfo, imagePath, textPath, locPath);
                AppServerLogger.TraceMethod($"ImportToLFS end", AppServerLogger.MethodProgress.End, nameof(ImportToLFS));
            }
            catch (System.Exception ex)
            {
                AppServerLogger.LogException(ex, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Important, AppServerLogger.ErrorType.Generic, "ImportToLFS failed.");
                throw;
            }
        }

        /// <summary>
        /// Each part is skipped when its path is empty. The location path is passed on as it is and
        /// checked inside ImportTextAndLoc.
        /// </summary>
        private static void ImportOCRedPage(PageInfo page, string imagePath, string textPath, string locPath)
        {
            if (!string.IsNullOrEmpty(imagePath))
                ImportHelper.ImportImage(page, imagePath);
            if (!string.IsNullOrEmpty(textPath))
                ImportHelper.ImportTextAndLoc(page, textPath, locPath);
        }
        /// <summary>
        /// Copies the image file into the page's Image part in chunks of 102400 bytes. The part is
        /// opened with the file's full length up front, so the page writer is given the total size
        /// before any bytes arrive.
        /// </summary>
        private static void ImportImage(PageInfo page, string imagePath)
        {
            const int IMAGE_BYTE_STREAM_SIZE = 102400;
            FileStream imageStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read);
            try
            {
                long byteStreamSize = new FileInfo(imagePath).Length;
                Stream pageImageStream = page.WritePagePart(PagePart.Image, (int)byteStreamSize);
                byte[] byteStream = new byte[IMAGE_BYTE_STREAM_SIZE];
                int imageChunkRead = 0;
                // Read returns 0 only at end of file. A 250000-byte file is written as 102400,
                // 102400 and then 45200 bytes.
                while ((imageChunkRead = imageStream.Read(byteStream, 0, IMAGE_BYTE_STREAM_SIZE)) > 0)
                {
                    if (imageChunkRead == IMAGE_BYTE_STREAM_SIZE)
                    {
                        pageImageStream.Write(byteStream, 0, imageChunkRead);
                    }
                    else
                    {
                        byte[] remainingBytes = new byte[imageChunkRead];
                        System.Array.Copy(byteStream, 0, remainingBytes, 0, imageChunkRead);
                        pageImageStream.Write(byteStream, 0, imageChunkRead);
                    }
                }
                pageImageStream.Close();
            }
            finally
            {
                // The source file is closed in finally even when reading or writing throws, while
                // the page stream is closed only after the loop completes.
                imageStream.Close();
            }
        }

        /// <summary>
        /// The Location part is cleared and saved first, so the new location data replaces any
        /// earlier data instead of adding to it. The text file is read as UTF-16
        /// (Encoding.Unicode), and the text and location are copied only when locPath is non-empty.
        /// </summary>
        private static void ImportTextAndLoc(PageInfo page, string textPath, string locPath)
        {
            page.ClearPagePart(PagePart.Location);
            ((ObnevioObject)page).Save();

            const int TEXT_BYTE_IN_BYTES = 8;
            const int CHAR_BUFFER_SIZE = 128;

            TextWriter textWriter = page.WriteTextPagePart();
            StreamReader textReader = new StreamReader(textPath, System.Text.Encoding.Unicode);

            if (!string.IsNullOrEmpty(locPath))
            {

                FileStream locReader = new FileStream(locPath, FileMode.Open, FileAccess.Read);
                Stream locWriter = page.WritePagePart(PagePart.Location, (int)locReader.Length);
                try
                {
                    long locFileSizeInBytes = locReader.Length;
                    byte[] byteBuffer = new byte[TEXT_BYTE_IN_BYTES];
                    // The location file is copied 8 bytes at a time. A 20-byte file takes reads of
                    // 8, 8 and 4 bytes, at positions 0, 8 and 16, and the loop stops when the
                    // position reaches 24.
                    for (long charPosition = 0; charPosition < locFileSizeInBytes; charPosition += TEXT_BYTE_IN_BYTES)
                    {
                        int locBytesRead = locReader.Read(byteBuffer, 0, TEXT_BYTE_IN_BYTES);
                        locWriter.Write(byteBuffer, 0, locBytesRead);
                    }


                    // The text goes into the text part that was opened before the location part,
                    // in 128-char chunks, after all location bytes are written.
                    char[] charBuffer = new char[CHAR_BUFFER_SIZE];
                    int numCharsRead = 0;
                    while ((numCharsRead = textReader.Read(charBuffer, 0, charBuffer.Length)) > 0)
                    {
                        textWriter.Write(charBuffer, 0, numCharsRead);
                    }
                }
                catch (EndOfStreamException)
                {
                }
                finally
                {
                    // Both page writers and both source readers are closed whether the copy
                    // finished or threw.
                    locWriter.Close();
                    locReader.Close();

                    textWriter.Close();
                    textReader.Close();
                }
            }
            // Failed deletes here are logged and not rethrown, so the page still counts as
            // imported even if a temporary file is left behind.
            try
            {
                File.Delete(textPath);
            }
            catch (System.Exception ex)
            {
                AppServerLogger.LogException(ex, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Important, AppServerLogger.ErrorType.Generic, $"ImportTextAndLoc:Unable to delete text file {textPath}");
            }
            try
            {
                File.Delete(locPath);
            }
            catch (System.Exception ex)
            {
                AppServerLogger.LogException(ex, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Important, AppServerLogger.ErrorType.Generic, $"ImportTextAndLoc:Unable to delete location file {locPath}");
            }

        }
        #endregion
    }
}
