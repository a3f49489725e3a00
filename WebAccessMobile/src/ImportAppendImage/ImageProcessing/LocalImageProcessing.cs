/*
 * Runs the images of an import through a chain of local transformations. The optional steps are
 * PNG conversion, rotation, dewarping and OCR, and enhancement always runs last. Each step takes
 * the current list of ImportEntry records and returns a new list pointing at new temp files. A
 * step falls back to its input path when it fails or produces no file. After each step,
 * DeleteIntermediateFiles removes the previous files the new list no longer references. Errors are
 * logged, not thrown, and set a shared ref flag that ProcessImage returns. The caller's list is
 * replaced through the ref parameter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileImaging.Common;

namespace Obnevio.WebAccessMobile.ImportAppendImage.ImageProcessing
{
    internal class LocalImageProcessing
    {
        /// <summary>
        /// Returns true when any step reported an error; the images still carry through, since a
        /// failed step passes its input on unchanged. The order matters: rotation works on the
        /// PNGs, dewarping on rotated images, and OCR text exists before enhancement, which
        /// replaces only image paths and keeps the text paths.
        /// </summary>
        public static bool ProcessImage(ref List<ImportEntry> importEntries, ImportAppendArgs args)
        {
            AppServerLogger.TraceMethod(
                string.Format("Local image processing started. DocId = {0}", args.DocID), 
                AppServerLogger.MethodProgress.Start);
            
            var hadImageProcessingErrors = false;
            // Each step follows the same pattern: build the new list, delete the old files it no
            // longer uses, then adopt it as current.
            if (args.NeedToUpscaleImage)
            {
                var tempEntries = ConvertToPng(importEntries, ref hadImageProcessingErrors);
                // The old list here includes the caller's original files, so any original replaced
                // by a step is deleted from disk too.
                DeleteIntermediateFiles(importEntries, tempEntries);
                importEntries = tempEntries;
            }
            if (args.Orientation != ImageOrientation.UP)
            {
                var tempEntries = RotateImages(importEntries, args.Orientation, args.Doc, args.TempPath, ref hadImageProcessingErrors);
                DeleteIntermediateFiles(importEntries, tempEntries);
                importEntries = tempEntries;
            }
            if (args.CropType != CropType.None)
            {
                // Dewarping can split one image into several, so the number of entries may grow
                // here.
                var tempEntries = DewarpImages(importEntries, args.CropType, ref hadImageProcessingErrors);
                DeleteIntermediateFiles(importEntries, tempEntries);
                importEntries = tempEntries;
            }
            if (args.UseLfOcrService)
            {
                // OCR keeps the image paths and attaches new text and location files to each entry
                // it succeeds on.
                var tempEntries = OcrImages(importEntries, args.Language, args.BRunOCR, ref hadImageProcessingErrors);
                DeleteIntermediateFiles(importEntries, tempEntries);
                importEntries = tempEntries;
            }

            //////////////////////////////////////
            // Should be the last transformation
            //////////////////////////////////////            
            var newImportEntries = EnhanceImages(importEntries, args.Color, ref hadImageProcessingErrors);
            // This call removes the pre-enhancement images that the enhanced entries replaced.
            DeleteIntermediateFiles(importEntries, newImportEntries);
            importEntries = newImportEntries;

            AppServerLogger.TraceMethod(
                string.Format("Local image processing ended. DocId = {0}", args.DocID), 
                AppServerLogger.MethodProgress.End);
            return hadImageProcessingErrors;
        }

        /// <summary>
        /// Returns false instead of throwing when the service call fails, and the out list is then
        /// empty.
        /// </summary>
        public static bool GetOcrLanguagesFromImageProcessingService(out List<string> languagesList)
        {
            var successful = true;
            languagesList = new List<string>();
            try
            {
                languagesList = LfOCRFacade.GetOCRLanguagesFromImageProcessingService();
            }
            catch (Exception e)
            {
                AppServerLogger.LogException(e);
                successful = false;
            }
            return successful;
        }

        #region Private implementation
        /// <summary>
        /// Writes each rotated image to a new temp file with the source's extension. On an
        /// exception, or when no file appeared, the entry keeps its original image path.
        /// </summary>
        private static List<ImportEntry> RotateImages(IEnumerable<ImportEntry> givenEntries, ImageOrientation orientation, RepositoryAccess.DocumentInfo doc, string tempPath, ref bool hadImageProcessingErrors)
        {
            var rotatedEntries = new List<ImportEntry>();
            foreach (ImportEntry entry in givenEntries)
            {
                var extension = Path.GetExtension(entry.ImagePath);
                // Path.GetExtension includes the dot, which Path.ChangeExtension accepts as well.
                var newImagePath = GetRandomFilePath(extension);
                try
                {
                    LeadToolsImage.RotateImage(entry.ImagePath, newImagePath, orientation);
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                    newImagePath = entry.ImagePath;
                    hadImageProcessingErrors = true;
                }
                // Covers a rotation that returns without writing a file. Without this check, the
                // entry would point at a path that does not exist.
                if (!File.Exists(newImagePath))
                {
                    newImagePath = entry.ImagePath;
                }
                rotatedEntries.Add(new ImportEntry(newImagePath, entry.TextPath, entry.TextLocPath));
            }
            return rotatedEntries;
        }

        private static List<ImportEntry> OcrImages(List<ImportEntry> givenEntries, string language, bool bRunOcr, ref bool hadImageProcessingErrors)
        {
            // Returns the same list object when OCR is off or the language is empty or "NONE".
            // DeleteIntermediateFiles then finds nothing to remove.
            if (!bRunOcr || string.IsNullOrEmpty(language) || language.Equals("NONE"))
            {
                return givenEntries;
            }
            var processedEntries = new List<ImportEntry>();
            var tempDir = TempDirectory.Instance.TempDirectoryPath;
            foreach (var entry in givenEntries)
            {
                var newTextPath = GetRandomFilePath("txt");
                var newPixelLocPath = GetRandomFilePath("loc");
                var success = false;
                try
                {
                    success = LfOCRFacade.OCRImage(entry.ImagePath, newTextPath, newPixelLocPath, tempDir, language);
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                    hadImageProcessingErrors = true;
                }
                // After an exception, success stays false, so the entry is kept unchanged.
                if (success)
                {
                    AppServerLogger.TraceMessage("OCR wrote files. " + newTextPath);
                    processedEntries.Add(new ImportEntry(entry.ImagePath, newTextPath, newPixelLocPath));
                }
                else
                {
                    // A false return without an exception also counts as an error.
                    hadImageProcessingErrors = true;
                    AppServerLogger.TraceMessage("OCR didn't write files.");
                    processedEntries.Add(entry);
                }
            }
            return processedEntries;
        }

        /// <summary>
        /// Each entry can yield several images, and each image keeps the entry's text paths. For
        /// example, a result of two paths turns one entry into two.
        /// </summary>
        private static List<ImportEntry> DewarpImages(IEnumerable<ImportEntry> entries, CropType cropType, ref bool hadImageProcessingErrors)
        {
            var processedEntries = new List<ImportEntry>();
            var tempDirectory = TempDirectory.Instance.TempDirectoryPath;
            foreach (var entry in entries)
            {
                var importImagePaths = new List<string> {entry.ImagePath};
                List<string> dewarpedImagePaths;
                try
                {
                    var allDewarpedImagePaths = LfOCRFacade.DewarpImage(entry.ImagePath, tempDirectory, cropType);
                    // A null or empty result keeps the input image as the single output.
                    allDewarpedImagePaths = allDewarpedImagePaths ?? importImagePaths; // if null, fix
                    dewarpedImagePaths = allDewarpedImagePaths.Count > 0 ? allDewarpedImagePaths : importImagePaths;
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                    dewarpedImagePaths = importImagePaths;
                    hadImageProcessingErrors = true;
                }
                processedEntries.AddRange(dewarpedImagePaths.Select(p => new ImportEntry(p, entry.TextPath, entry.TextLocPath)));
            }
            return processedEntries;
        }

        /// <summary>
        /// Replaces only the image path. A returned path that does not exist falls back to the
        /// input image.
        /// </summary>
        private static List<ImportEntry> EnhanceImages(IEnumerable<ImportEntry> givenEntries, ColorConversion color, ref bool hadImageProcessingErrors)
        {
            var enhancedEntries = new List<ImportEntry>();
            var tempDirectory = TempDirectory.Instance.TempDirectoryPath;
            foreach (ImportEntry entry in givenEntries)
            {
                var fallbackImagePath = entry.ImagePath;
                string enhancedImagePath;
                try
                {
                    var enhancedPath = LfOCRFacade.EnhanceImage(entry.ImagePath, tempDirectory, color);
                    enhancedImagePath = File.Exists(enhancedPath) ? enhancedPath : fallbackImagePath;
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                    enhancedImagePath = fallbackImagePath;
                    hadImageProcessingErrors = true;
                }
                enhancedEntries.Add(new ImportEntry(enhancedImagePath, entry.TextPath, entry.TextLocPath));
            }
            return enhancedEntries;
        }

        /// <summary>
        /// Re-encodes images as JPEG-compressed TIFF at the configured quality when the
        /// configuration enables it. When disabled, it returns a copy of the input list. The trace
        /// treats a false return from the converter as a non-color image, which keeps its path.
        /// </summary>
        private static List<ImportEntry> ConvertToTifJpeg(IEnumerable<ImportEntry> givenEntries, ref bool hadImageProcessingErrors)
        {
            if (!Configuration.Instance.GetConfiguration().JPEGCompressionOptions.UseForColorImports)
            {
                AppServerLogger.TraceMessage("ConvertToTifJpeg skipped conversion.");
                return new List<ImportEntry>(givenEntries);
            }
            var convertedEntries = new List<ImportEntry>();
            foreach (var entry in givenEntries)
            {
                var fallbackImagePath = entry.ImagePath;
                string convertedImagePath;
                try
                {
                    var tempImagePath = GetRandomFilePath("tif");
                    var success = LeadToolsConversion.ConvertColorImageToTifJpeg(
                        entry.ImagePath, 
                        tempImagePath, 
                        Configuration.Instance.GetConfiguration().JPEGCompressionOptions.QualityPercent);
                    if (success)
                    {
                        // Even after a successful call the new file must exist; otherwise the
                        // input path is kept.
                        convertedImagePath = File.Exists(tempImagePath) ? tempImagePath : fallbackImagePath;
                        AppServerLogger.TraceMessage("ConvertToTifJpeg did conversion.");
                    }
                    else
                    {
                        convertedImagePath = fallbackImagePath;
                        AppServerLogger.TraceMessage("ConvertToTifJpeg skipped conversion.  Not color.");
                    }
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                    convertedImagePath = fallbackImagePath;
                    hadImageProcessingErrors = true;
                }
                convertedEntries.Add(new ImportEntry(convertedImagePath, entry.TextPath, entry.TextLocPath));
            }
            return convertedEntries;
        }

        /// <summary>
        /// Converts each image to a PNG temp file; ProcessImage runs this step when the args ask
        /// for upscaling.
        /// </summary>
        private static List<ImportEntry> ConvertToPng(IEnumerable<ImportEntry> givenEntries, ref bool hadImageProcessingErrors)
        {
            var convertedEntries = new List<ImportEntry>();
            foreach (ImportEntry entry in givenEntries)
            {
                var fallbackImagePath = entry.ImagePath;
                string pngImagePath;
                try
                {
                    var tempImagePath = GetRandomFilePath("png");
                    LeadToolsConversion.ConvertToPng(entry.ImagePath, tempImagePath);
                    pngImagePath = File.Exists(tempImagePath) ? tempImagePath : fallbackImagePath;
                    AppServerLogger.TraceMessage("LocalImageProcessing.ConvertToPNG converted to png.");
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                    pngImagePath = fallbackImagePath;
                    hadImageProcessingErrors = true;
                }
                convertedEntries.Add(new ImportEntry(pngImagePath, entry.TextPath, entry.TextLocPath));
            }
            return convertedEntries;
        }

        /// <summary>
        /// For each of the three path kinds (image, location and text), deletes every non-empty old
        /// path that no new entry still uses. For example, old images [a, b] and new images [a, c]
        /// delete only b.
        /// </summary>
        private static void DeleteIntermediateFiles(List<ImportEntry> oldEntries, List<ImportEntry> newEntries)
        {
            // Handle the image paths
            IEnumerable<string> newPaths = newEntries.Cast<ImportEntry>().Where(newEntry => !string.IsNullOrEmpty(newEntry.ImagePath)).Select(newEntry => newEntry.ImagePath);
            IEnumerable<string> pathsToDelete = oldEntries.Cast<ImportEntry>().Select(oldEntry => new { oldEntry, oldPath = oldEntry.ImagePath })
                .Where(a => !newPaths.Contains(a.oldPath) && !string.IsNullOrEmpty(a.oldPath))
                .Select(a => a.oldPath);
            DeleteFiles(pathsToDelete);
            // Handle the ocr loc paths
            newPaths = newEntries.Cast<ImportEntry>().Where(newEntry => !string.IsNullOrEmpty(newEntry.TextLocPath)).Select(newEntry => newEntry.TextLocPath);
            pathsToDelete = oldEntries.Cast<ImportEntry>().Select(oldEntry => new { oldEntry, oldPath = oldEntry.TextLocPath })
                .Where(a => !newPaths.Contains(a.oldPath) && !string.IsNullOrEmpty(a.oldPath))
                .Select(a => a.oldPath);
            DeleteFiles(pathsToDelete);
            // Handle the text paths
            newPaths = newEntries.Cast<ImportEntry>().Where(newEntry => !string.IsNullOrEmpty(newEntry.TextPath)).Select(newEntry => newEntry.TextPath);
            pathsToDelete = oldEntries.Cast<ImportEntry>().Select(oldEntry => new { oldEntry, oldPath = oldEntry.TextPath })
                .Where(a => !newPaths.Contains(a.oldPath) && !string.IsNullOrEmpty(a.oldPath))
                .Select(a => a.oldPath);
            DeleteFiles(pathsToDelete);
        }

        /// <summary>
        /// Given an array of file paths, delete all the files
        /// </summary>
        private static void DeleteFiles(IEnumerable<string> paths)
        {
            // A failed delete is logged and the loop moves on, so one undeletable file does not
            // stop the rest.
            foreach (string path in paths)
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e)
                {
                    AppServerLogger.LogException(e);
                }
            }
        }

        /// <summary>
        /// Find a random temp file that doesn't already exist.
        /// </summary>
        /// <param name="extension">Don't include the ".", just the file extension</param>
        /// <returns>The new random file name</returns>
        private static string GetRandomFilePath(string extension)
        {
            string tempDir;
            string randomFile;
            string newFile;
            // Repeats until the candidate does not exist, re-reading the temp directory on each
            // pass. GetRandomFileName already carries an extension, which ChangeExtension
            // replaces, so name.abc becomes name.png.
            do
            {
                tempDir = TempDirectory.Instance.TempDirectoryPath;
                randomFile = Path.Combine(tempDir, Path.GetRandomFileName());
                newFile = Path.ChangeExtension(randomFile, extension);
            } while (File.Exists(newFile));
            return newFile;
        }
        #endregion
    }
}
