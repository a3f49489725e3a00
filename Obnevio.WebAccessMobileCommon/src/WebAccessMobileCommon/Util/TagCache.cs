/*
 * Caches tag info fetched through Tag.GetInfo, indexed by both id and name so that either key
 * reaches the same TagInfo object. The public getters call CacheTag to fill both indexes on a
 * miss, then read from the index that matches their key.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Interop;
using Obnevio.RepositoryAccess;


namespace WebAccessMobileCommon.Util
{
    public class TagCache
    {
        private ConcurrentDictionary<int, TagInfo> m_tagInfosById;
        private ConcurrentDictionary<string, TagInfo> m_tagInfosByName;
        
        public TagCache()
        {
            Reset();
        }

        /// <summary>
        /// Swaps in new dictionaries instead of clearing them, which drops every cached entry from
        /// both indexes.
        /// </summary>
        public void Reset()
        {
            m_tagInfosById = new ConcurrentDictionary<int, TagInfo>();
            m_tagInfosByName = new ConcurrentDictionary<string, TagInfo>();
        }

        private void CacheTag(int Id, string name, Session session)
        {
            TagInfo tmp = null;

            // A positive id selects the id lookup; zero or less falls back to the name, which is
            // how GetVolumeInfo forces the name path.
            if (Id > 0)
            {
                if(m_tagInfosById.ContainsKey(Id))
                {
                    return;
                }
                tmp = Tag.GetInfo(Id, session);
            }
            else
            {
                if (m_tagInfosByName.ContainsKey(name))
                {
                    return;
                }
                tmp = Tag.GetInfo(name, session);
            }
            
            // A null result is not stored, so a missing tag is fetched again on every later
            // request.
            if (tmp != null)
            {
                m_tagInfosById[tmp.Id] = tmp;
                m_tagInfosByName[tmp.Name] = tmp;
            }
        }

        public void RemoveFromCache(int Id)
        {
            TagInfo tagInfo = null;
            
            if(m_tagInfosById.TryGetValue(Id, out tagInfo))
            {
                m_tagInfosById.TryRemove(Id, out tagInfo);
                // The name key comes from the entry found by id, which keeps both indexes in step.
                m_tagInfosByName.TryRemove(tagInfo.Name, out tagInfo);
            }

        }

        public TagInfo GetTagInfo(int Id, Session session)
        {
            CacheTag(Id, "", session);

            TagInfo data = null;
            m_tagInfosById.TryGetValue(Id, out data);

            return data;
        }

        public TagInfo GetVolumeInfo(string name, Session session)
        {
            CacheTag(0, name, session);

            TagInfo data = null;
            m_tagInfosByName.TryGetValue(name, out data);

            return data;
        }
    }
}
