using System;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileConfig.Configurations;

namespace Obnevio.WebAccessMobileCommon.Util
{
    public class RectangleInfo {
        public int Top;
        public int Bottom;
        public int Left;
        public int Right;
    }

    public class PointInfo{
        public int X;
        public int Y;
    }

    /// <summary>
    /// A batch of property changes for the annotations on one page of a document.
    /// </summary>
    public class AnnotationChanges{
        public AnnotationChangeInfo[] AnnChanges;
        public string AnnDocID;
        public long AnnPageID;
        public string AnnRepository;

    }
    public class AnnotationInfo {
        public int ID;  // ExtID of annotations
        public int Page;
        public string PageID;
        public int Type; 
        public string Comment;
        public string CreatorName;
        public bool IsCreator;
        public DateTime Created;
        public DateTime LastModifiedDateTime;
        /// <summary>
        /// Carries the same modification time in string form alongside LastModifiedDateTime and
        /// LastModifiedTicks.
        /// </summary>
        public string LastModified;
        public string LastModifiedTicks;
        public bool Protected;
        public bool Private;
        public MoreAnnotationInfo MoreInfo;
        public bool UserCanChange;
        public int ZOrder;
        public int AnnotationReasonID;
        public string AnnotationReason;
    }

    public class AnnotationChangeInfo {
        public string AnnID;  // ExtID of annotations
        public string AnnProperty;
        /// <summary>
        /// The value is untyped, and its type depends on AnnProperty.
        /// </summary>
        public Object AnnValue;
    }

    /// <summary>
    /// This class has no members.
    /// </summary>
    public class MoreAnnotationInfo { };

}
