// Stands in for the document manifests and the Outlook message writer of the document services
// library (not shipped), in the namespace their callers import (Obnevio.RepositoryAccess).
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace Obnevio.RepositoryAccess
{
    /// <summary>The signed manifest of one document version, checked against a signature.</summary>
    public class DocumentManifest
    {
        public int EntryId { get; set; }

        public int DocumentVersion { get; set; }

        public byte[] Data { get; set; }
    }

    public class DocumentManifestCollection : Collection<DocumentManifest>
    {
    }

    /// <summary>
    /// Writes an Outlook message file. Nothing hands it messages, so the file it makes is empty; it
    /// is made once, in the temporary folder.
    /// </summary>
    public class OutlookWriter
    {
        public bool Created { get; private set; }

        public string FilePath { get; private set; }

        public void CreateMsgFile()
        {
            FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".msg");
            File.WriteAllBytes(FilePath, new byte[0]);
            Created = true;
        }
    }
}
