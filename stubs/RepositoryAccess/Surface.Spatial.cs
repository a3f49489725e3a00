// Stands in for the plain types of the repository client library (Obnevio.RepositoryAccess.Spatial) that the parts call:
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

namespace Obnevio.RepositoryAccess.Spatial
{
    public partial class GeoConverter
    {
        public static Geometry DecodeWkb(string geoObject, ref int offset) { throw new NotSupportedException("The repository stand-in does not do this."); }
        public static string WktToEwkb(string arg0, int arg1) { throw new NotSupportedException("The repository stand-in does not do this."); }
    }

    public partial class Geometry
    {

    }

    public partial class Point2D : Geometry
    {
        public Point2D(GeoPoint geoPoint) { }
        public LfRectangle P { get; set; }
    }
}
