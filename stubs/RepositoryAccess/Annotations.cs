// Stands in for the repository client library's page annotations (Obnevio.RepositoryAccess.Annotation and its
// kinds: NoteAnnotation, StampAnnotation, BitmapAnnotation, AttachmentAnnotation), and the stamps a user can
// place (Stamp, StampInfo). They are kept on the pages of the in-process RepositoryStore.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Obnevio.RepositoryAccess
{
    /// <summary>An annotation on a page; GetInfo returns the kind its type names (note, stamp, bitmap, attachment ...).</summary>
    public partial class Annotation
    {
        internal StoreAnnotation A;
        internal Session Session;

        internal static Annotation Wrap(Session session, StoreAnnotation a)
        {
            Annotation result;
            switch (a.Type)
            {
                case AnnotationType.StickyNote: result = new NoteAnnotation(); break;
                case AnnotationType.Stamp: result = new StampAnnotation(); break;
                case AnnotationType.Bitmap: result = new BitmapAnnotation(); break;
                case AnnotationType.Attachment: result = new AttachmentAnnotation(); break;
                default: result = new Annotation(); break;
            }
            result.A = a;
            result.Session = session;
            return result;
        }

        public int Id => A.Id;
        public AnnotationType AnnotationType => A.Type;
        public string Text => A.Text;
        public string Owner => A.Owner;
        public DateTime CreationTime => A.Created;

        public static Annotation GetInfo(int documentId, long pageId, int annotationId, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var page = session.Store.Entry(documentId).Pages.FirstOrDefault(p => p.Id == pageId) ?? throw new ObnevioRepositoryException(9001, "Page " + pageId + " does not exist.");
                return Find(session, page, annotationId);
            }
        }

        public static Annotation GetInfo(int documentId, int pageNumber, int annotationId, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var pages = session.Store.Entry(documentId).Pages;
                if (pageNumber < 1 || pageNumber > pages.Count) throw new ObnevioRepositoryException(9001, "Page " + pageNumber + " does not exist.");
                return Find(session, pages[pageNumber - 1], annotationId);
            }
        }

        internal static Annotation Find(Session session, StorePage page, int annotationId) =>
            Wrap(session, page.Annotations.FirstOrDefault(a => a.Id == annotationId) ?? throw new ObnevioRepositoryException(9001, "Annotation " + annotationId + " does not exist."));
    }

    /// <summary>A sticky note; each change of its text is kept in its history.</summary>
    public partial class NoteAnnotation : Annotation
    {
        public IList<NoteHistoryRecord> GetHistory()
        {
            lock (RepositoryStore.Sync) return A.History.Select(h => new NoteHistoryRecord { Text = h.Item3, User = h.Item2, ModificationDate = h.Item1 }).ToList();
        }
    }

    public partial class NoteHistoryRecord
    {
        public DateTime ModificationDate { get; set; }
        public string Text { get; set; }
        public string User { get; set; }
    }

    /// <summary>A stamp placed on a page: the stamp's image.</summary>
    public partial class StampAnnotation : Annotation
    {
        public byte[] Bitmap => A.Data;
    }

    public partial class BitmapAnnotation : Annotation
    {
        public byte[] ImageData => A.Data;
    }

    /// <summary>A file attached to a page.</summary>
    public partial class AttachmentAnnotation : Annotation
    {
        public string FileName => A.Text;
        public string MimeType => A.Mime;
        public ObnevioReadStream GetAttachmentReader() => new ObnevioReadStream(A.Data ?? new byte[0]);
    }

    public partial class PageInfo
    {
        public List<Annotation> GetAnnotations()
        {
            lock (RepositoryStore.Sync) return P.Annotations.Select(a => Annotation.Wrap(Session, a)).ToList();
        }

        public Annotation GetAnnotation(int annotationId)
        {
            lock (RepositoryStore.Sync) return Annotation.Find(Session, P, annotationId);
        }
    }

    /// <summary>The stamps of the repository: public ones and each user's own.</summary>
    public static partial class Stamp
    {
        public static IEnumerable<StampInfo> EnumPublicStamps(ISession session) => Enum((Session)session, s => s.IsPublic);

        public static IEnumerable<StampInfo> EnumPersonalStamps(ISession session)
        {
            var user = ((Session)session).UserName;
            return Enum((Session)session, s => !s.IsPublic && string.Equals(s.Owner, user, StringComparison.OrdinalIgnoreCase));
        }

        static IEnumerable<StampInfo> Enum(Session session, Func<StoreStamp, bool> which)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return session.Store.Stamps.Where(which).Select(s => new StampInfo(s)).ToList();
        }

        public static StampInfo GetInfo(int id, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return new StampInfo(session.Store.Stamps.FirstOrDefault(s => s.Id == id) ?? throw new ObnevioRepositoryException(9001, "Stamp " + id + " does not exist."));
        }
    }

    public partial class StampInfo
    {
        readonly StoreStamp s;
        internal StampInfo(StoreStamp s) { this.s = s; }
        public int Id => s.Id;
        public string Name => s.Name;
        public bool IsPublic => s.IsPublic;
        public string CustomData => s.CustomData;
        /// <summary>The stamp image as the repository keeps it, a device-independent bitmap (a BMP without its
        /// 14-byte file header), drawn once from its text like a page image.</summary>
        public byte[] ImageData => s.Image ?? (s.Image = Dib(PageRenderer.Png(new StorePage { Text = s.Name })));

        static byte[] Dib(byte[] png)
        {
            using (var image = new Bitmap(new MemoryStream(png)))
            using (var bmp = new MemoryStream())
            {
                image.Save(bmp, ImageFormat.Bmp);
                return bmp.ToArray().Skip(14).ToArray();
            }
        }
    }

    internal class StoreStamp
    {
        public int Id;
        public string Name;
        public bool IsPublic;
        public string Owner;
        public string CustomData = "";
        public byte[] Image;
    }

    internal partial class StoreAnnotation
    {
        public byte[] Data;
        public string Mime;
        /// <summary>Earlier texts of a note: when, by whom, what.</summary>
        public List<Tuple<DateTime, string, string>> History = new List<Tuple<DateTime, string, string>>();
    }

    internal partial class StoreRepository
    {
        public List<StoreStamp> Stamps = new List<StoreStamp>();
    }
}
