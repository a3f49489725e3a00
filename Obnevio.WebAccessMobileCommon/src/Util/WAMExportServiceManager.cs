using System.Collections.Concurrent;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// The exports of this process by token: an export registers itself when it is made, the
    /// download page finds it by the token the client sends, and a finished download drops it.
    /// </summary>
    public sealed class WAMExportServiceManager
    {
        public static readonly WAMExportServiceManager Instance = new WAMExportServiceManager();

        private readonly ConcurrentDictionary<string, WAMExportEntry> m_entries = new ConcurrentDictionary<string, WAMExportEntry>();

        private WAMExportServiceManager()
        {
        }

        internal void Register(WAMExportEntry entry)
        {
            m_entries[entry.Token.ToString()] = entry;
        }

        /// <summary>
        /// The export of the token; null when there is none.
        /// </summary>
        public WAMExportEntry GetExportEntry(Token token)
        {
            WAMExportEntry entry;
            return token != null && m_entries.TryGetValue(token.ToString(), out entry) ? entry : null;
        }

        public void MarkDownloadStart(Token token)
        {
            SetState(GetExportEntry(token), WAMExportState.DOWNLOADING);
        }

        /// <summary>
        /// Marks the export finished and forgets it.
        /// </summary>
        public void MarkDownloadEnd(Token token)
        {
            WAMExportEntry entry;
            if (token != null && m_entries.TryRemove(token.ToString(), out entry))
            {
                SetState(entry, WAMExportState.FINISHED);
            }
        }

        private static void SetState(WAMExportEntry entry, WAMExportState state)
        {
            if (entry != null)
            {
                entry.Status.State = state;
                entry.SaveState();
            }
        }
    }
}
