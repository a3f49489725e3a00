// Stands in for the repository client library's repository-wide settings and annotation reasons
// (Obnevio.RepositoryAccess.Repository.GetOptions/GetIndexConfiguration, RepositoryOptions, WatermarkCollection,
// Annotation.GetAnnotationReasons), read from the in-process RepositoryStore.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.RepositoryAccess
{
    /// <summary>Repository-wide options; a repository keeps them by name (none are set in the seed, so each has its default).</summary>
    public partial class RepositoryOptions
    {
        readonly Session session;
        public RepositoryOptions(Session session) { this.session = session; }

        public bool VersionTrackingDisabled => GetOption("VersionTrackingDisabled", session) == "true";
        public bool WillAutoIndex => GetOption("AutoIndex", session) != "false";
        public bool SaveStickyNoteHistory => GetOption("SaveStickyNoteHistory", session) == "true";
        public string WatermarkHeader => GetOption("WatermarkHeader", session) ?? "";
        public string WatermarkFooter => GetOption("WatermarkFooter", session) ?? "";
        public int WatermarkPointSize => int.TryParse(GetOption("WatermarkPointSize", session), out int v) ? v : 48;
        public int WatermarkHeaderPointSize => int.TryParse(GetOption("WatermarkHeaderPointSize", session), out int v) ? v : 12;
        public int WatermarkFooterPointSize => int.TryParse(GetOption("WatermarkFooterPointSize", session), out int v) ? v : 12;
        public int WatermarkRotationAngle => int.TryParse(GetOption("WatermarkRotationAngle", session), out int v) ? v : 0;
        public WatermarkPosition WatermarkPosition { get; set; }

        /// <summary>The option's value, or null when the repository does not set it.</summary>
        public string GetOption(string name, Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                string value;
                return session.Store.Options.TryGetValue(name, out value) ? value : null;
            }
        }
    }

    public partial class Repository
    {
        public static RepositoryOptions GetOptions(Session session) => new RepositoryOptions(session);
        public static RepositoryOptions GetIndexConfiguration(Session session) => new RepositoryOptions(session);
    }

    /// <summary>The watermark texts that apply to the user's session (one per secure tag that has watermark text).</summary>
    public partial class WatermarkCollection : IEnumerable<string>
    {
        readonly List<string> texts;
        internal WatermarkCollection(IEnumerable<string> texts) { this.texts = texts.ToList(); }
        public int Count => texts.Count;
        public IEnumerator<string> GetEnumerator() => texts.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Session
    {
        public WatermarkCollection GetWatermarks()
        {
            CheckConnected();
            lock (RepositoryStore.Sync) return new WatermarkCollection(Store.Options.Where(o => o.Key.StartsWith("Watermark:")).Select(o => o.Value));
        }
    }

    public partial class Annotation
    {
        public static IEnumerable<AnnotationReason> GetAnnotationReasons(Session session)
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync) return session.Store.AnnotationReasons.Select(r => new AnnotationReason { Id = r.Item1, Text = r.Item2 }).ToList();
        }
    }

    internal partial class StoreRepository
    {
        public Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal partial class StoreUser
    {
        public Dictionary<string, string> Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
