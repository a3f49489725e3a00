// Stands in for the plain types of the repository client library (Obnevio.RepositoryAccess.Data) that the parts call:
// info classes, option classes and enumerations, written from the members the callers use. A member whose
// work the in-process repository does not do yet throws NotSupportedException.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.RepositoryAccess.Common;
using Obnevio.RepositoryAccess.Spatial;
using Obnevio.RepositoryAccess.Data;

namespace Obnevio.RepositoryAccess.Data
{
    public interface ILfDataReader : IDisposable
    {
        bool HasRows { get; set; }
        string GetString(int arg0);
        bool IsDBNull(int arg0);
        bool Read();
    }
}
