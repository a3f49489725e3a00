using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileConfig.Configurations;
using Web.Util;
using WebAccessMobileCommon.Util;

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

        // Annotation changes the client registered and has not saved yet, by session, repository
        // and document.
        private static readonly ConcurrentDictionary<string, List<PendingAnnotationChange>> s_pendingChanges =
            new ConcurrentDictionary<string, List<PendingAnnotationChange>>();

        private sealed class PendingAnnotationChange
        {
            public long PageId;
            public AnnotationChangeInfo Change;
        }

        /// <summary>
        /// The annotations of one page, or of every page of the page cache when page is null. The
        /// user may change an annotation he created, or any when he may modify the document's
        /// annotations.
        /// </summary>
        public static List<AnnotationInfo> LoadAnnotations(IDocumentContents docOrVersion, PageInfo page, DocumentPageCache pageCache, SecurityIdentifier userIdentity,
            bool hasAnnotationModifiedRight, Session session)
        {
            List<PageInfo> pages = new List<PageInfo>();
            if (page != null)
            {
                pages.Add(page);
            }
            else
            {
                for (int number = 1; number <= pageCache.GetPageCount(); number++)
                {
                    pages.Add(pageCache.GetPage(number));
                }
            }

            List<AnnotationInfo> result = new List<AnnotationInfo>();
            foreach (PageInfo pageInfo in pages)
            {
                int zOrder = 0;
                foreach (Annotation annotation in pageInfo.GetAnnotations())
                {
                    DateTime modified = annotation.CreationTime;
                    NoteAnnotation note = annotation as NoteAnnotation;
                    if (note != null)
                    {
                        foreach (var record in note.GetHistory())
                        {
                            if (record.ModificationDate > modified)
                            {
                                modified = record.ModificationDate;
                            }
                        }
                    }
                    bool isCreator = string.Equals(annotation.Owner, session.UserName, StringComparison.OrdinalIgnoreCase);
                    result.Add(new AnnotationInfo
                    {
                        ID = annotation.Id,
                        Page = pageInfo.PageNumber,
                        PageID = pageInfo.PageId.ToString(CultureInfo.InvariantCulture),
                        Type = (int)annotation.AnnotationType,
                        Comment = annotation.Text,
                        CreatorName = annotation.Owner,
                        IsCreator = isCreator,
                        Created = annotation.CreationTime,
                        LastModifiedDateTime = modified,
                        LastModified = modified.ToString(CultureInfo.InvariantCulture),
                        LastModifiedTicks = modified.Ticks.ToString(CultureInfo.InvariantCulture),
                        UserCanChange = isCreator || hasAnnotationModifiedRight,
                        ZOrder = zOrder++,
                        MoreInfo = annotation.AnnotationType == AnnotationType.StickyNote
                            ? new StickyNoteAnnotationInfo { Position = new PointInfo { X = annotation.Bounds.X, Y = annotation.Bounds.Y } }
                            : new MoreAnnotationInfo(),
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps changes the client made to annotations of a page until SaveAnnotationChanges.
        /// </summary>
        public static void RegisterAnnotationChanges(WebAccessMobileSession wamSession, string repository, AnnotationChangeInfo[] changes, int documentId, long pageId,
            bool changedCountEachPage)
        {
            if (changes == null)
            {
                return;
            }
            List<PendingAnnotationChange> pending = s_pendingChanges.GetOrAdd(ChangesKey(wamSession.SessionID, repository, documentId), key => new List<PendingAnnotationChange>());
            lock (pending)
            {
                pending.AddRange(changes.Select(change => new PendingAnnotationChange { PageId = pageId, Change = change }));
            }
        }

        /// <summary>
        /// Saves the registered changes of the document to its annotations, and lists the types of
        /// the annotations changed. A comment is the only property the client changes here.
        /// </summary>
        public static void SaveAnnotationChanges(string repository, int documentId, WebAccessMobileSession wamSession, HttpContext current, ref List<AnnotationType> updatedAnnTypes)
        {
            List<PendingAnnotationChange> pending;
            if (!s_pendingChanges.TryGetValue(ChangesKey(wamSession.SessionID, repository, documentId), out pending))
            {
                return;
            }
            Session session = wamSession.ConnectionManager.GetRepositoryByName(repository).Session;
            List<PendingAnnotationChange> changes;
            lock (pending)
            {
                changes = pending.ToList();
            }
            foreach (PendingAnnotationChange pendingChange in changes)
            {
                AnnotationChangeInfo change = pendingChange.Change;
                Annotation annotation = Annotation.GetInfo(documentId, pendingChange.PageId, int.Parse(change.AnnID, CultureInfo.InvariantCulture), session);
                if (!string.Equals(change.AnnProperty, "Comment", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException("The annotation property " + change.AnnProperty + " cannot be changed.");
                }
                annotation.ChangeText(Convert.ToString(change.AnnValue, CultureInfo.InvariantCulture));
                if (!updatedAnnTypes.Contains(annotation.AnnotationType))
                {
                    updatedAnnTypes.Add(annotation.AnnotationType);
                }
            }
        }

        /// <summary>
        /// Forgets the registered changes of the document.
        /// </summary>
        public static void ClearDocumentChanges(string sessionID, string repository, int documentId)
        {
            List<PendingAnnotationChange> removed;
            s_pendingChanges.TryRemove(ChangesKey(sessionID, repository, documentId), out removed);
        }

        private static string ChangesKey(string sessionId, string repository, int documentId)
        {
            return sessionId + "/" + repository + "/" + documentId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rectangles of the words of a page that overlap the character range [startPos,
        /// endPos) of the page text.
        /// </summary>
        public static List<LfRectangle> GetRectsFromStartEnd(List<WordLocationInfo> words, int startPos, int endPos)
        {
            return words
                .Where(w => w.offset >= 0 && w.offset < endPos && w.offset + w.word.Text.Length > startPos)
                .Select(w => w.rect)
                .ToList();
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
