using System;
using System.Collections.Generic;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileConfig.Configurations;
using Web.Util;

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

    /// <summary>
    /// A block of page text chosen for a text annotation: the rectangles it covers on the page as
    /// displayed and, when known, its character range in the page text.
    /// </summary>
    public class BlockAnnotationInfo : MoreAnnotationInfo
    {
        public RectangleInfo[] Rectangles;
        public bool hasTextPos;
        public int textStartPos;
        public int textEndPos;
    }

    /// <summary>
    /// Where a sticky note sits on its page.
    /// </summary>
    public class StickyNoteAnnotationInfo : MoreAnnotationInfo
    {
        public PointInfo Position;
    }

    /// <summary>
    /// Helpers for the annotations of document pages.
    /// </summary>
    public static class AnnotationUtil
    {
        /// <summary>
        /// Every annotation type, in the order annotations of different types are listed.
        /// </summary>
        public static IEnumerable<AnnotationType> AnnTypeOrder
        {
            get { return (AnnotationType[])Enum.GetValues(typeof(AnnotationType)); }
        }

        /// <summary>
        /// A rectangle of page image coordinates on the page as displayed: a page scanned with a
        /// different horizontal and vertical resolution is shown with both at the higher one, so
        /// the coordinates along the lower one are stretched by the ratio (as for the page size).
        /// </summary>
        public static RectangleInfo ConvertDisplayDPI(PageInfo page, LfRectangle rect)
        {
            double xScale = 1.0, yScale = 1.0;
            int xres = page.ImageXResolution;
            int yres = page.ImageYResolution;
            if (xres > 0 && yres > 0 && xres != yres)
            {
                if (xres > yres)
                {
                    yScale = (double)xres / yres;
                }
                else
                {
                    xScale = (double)yres / xres;
                }
            }
            return new RectangleInfo
            {
                Left = (int)(rect.Left * xScale),
                Right = (int)(rect.Right * xScale),
                Top = (int)(rect.Top * yScale),
                Bottom = (int)(rect.Bottom * yScale),
            };
        }

        /// <summary>
        /// The character range (start, end) in the page text of the word with the given index in
        /// the page's words, found by reading the words in order through the text.
        /// </summary>
        public static Pair<int, int> GetCharPositionOfWordIndex(PageInfo page, int wordIndex)
        {
            string text = page.ReadTextPagePart().ReadToEnd();
            int position = 0;
            int index = 0;
            using (WordsReader words = page.ReadTextPagePartAsWords())
            {
                while (!words.EndOfStream)
                {
                    string word = words.Read().Text;
                    int start = text.IndexOf(word, position, StringComparison.Ordinal);
                    if (start < 0)
                    {
                        break;
                    }
                    position = start + word.Length;
                    if (index++ == wordIndex)
                    {
                        return new Pair<int, int>(start, position);
                    }
                }
            }
            throw new ArgumentOutOfRangeException(nameof(wordIndex), wordIndex, "The page text has no word with this index.");
        }
    }

}
