using System;
using System.IO;

namespace Obnevio.WebAccessMobileCommon
{
    public static class FileImportType
    {
        /// <summary>
        /// Classifies a file as "Image" when its extension is in the comma list, "Briefcase" for
        /// .lfb, and otherwise "Electronic". A null list uses the defaults; an empty list matches
        /// no images.
        /// </summary>
        public static string GetDocumentType(string fullPath, string list)
        {
            // use the given list, in case it's not the standard by any chance.  use default if none is given.
            string confList = (list == null) ? "tif,tiff,bmp,pcx,jpg,jpeg,txt,gif,png" : list;
            // then get the file extension to compare with the definitive list
            string ext = Path.GetExtension(fullPath);

            if (string.IsNullOrEmpty(ext))
            {
                return "Electronic";
            }
            ext = ext.ToLower();

            if (ext.Equals(".lfb"))
            {
                return "Briefcase";
            }
            // check to see if it's supposed to be an image
            if (!string.IsNullOrEmpty(confList))
            {
                string[] importTypes = confList.Split(new char[] { ',' });
                foreach (string el in importTypes)
                {
                    // Entries are not trimmed, so "jpg, png" will not match ".png".
                    string imgExt = "." + el.ToLower();
                    if (ext.Equals(imgExt))
                    {
                        return "Image";
                    }
                }
            }
            return "Electronic";
        }
    }
}
