// Stands in for Obnevio.WebAccess.WebStorage.SafeEnvironment (shared web library, not shipped): a
// special folder that is always a usable path; where the platform has none (Mono gives "" for
// some of them), the temp folder.
using System;
using System.IO;

namespace Obnevio.WebAccess.WebStorage
{
    public static class SafeEnvironment
    {
        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            return string.IsNullOrEmpty(path) ? Path.GetTempPath() : path;
        }
    }
}
