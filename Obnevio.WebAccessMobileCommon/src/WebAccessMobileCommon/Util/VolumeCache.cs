using Obnevio.RepositoryAccess;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;
using static Obnevio.RepositoryAccess.Volume;
using Web.Util;

namespace WebAccessMobileCommon.Util
{
    /// <summary>
    /// Holds volume details and access rights per volume, indexed both by id and by name so either
    /// lookup hits the same entry without another repository call.
    /// </summary>
    public class VolumeCache
    {
        ConcurrentDictionary<int, VolumeInfo> m_volInfosById = new ConcurrentDictionary<int, VolumeInfo>();
        ConcurrentDictionary<string, VolumeInfo> m_volInfosByName = new ConcurrentDictionary<string, VolumeInfo>();
        ConcurrentDictionary<int, VolumeSecurity> m_volSecById = new ConcurrentDictionary<int, VolumeSecurity>();
        ConcurrentDictionary<string, VolumeSecurity> m_volSecByName = new ConcurrentDictionary<string, VolumeSecurity>();
        // extra cache for writable volumes because for any given session the list is the same for all users since it is admin only
        private List<VolumeInfo> m_writableVolumes;
        private object m_writableVolumeLock = new object();

        /// <summary>
        /// Ensures that the data for a volume exists in the cache. Only one of Id and name must not be null.
        /// </summary>
        /// <param name="Id">The id of the volume to cache.</param>
        /// <param name="name">The name of the volume to cache.</param>
        private void CacheVolume(int Id, string name, Session session)
        {
            // Fetch the data about this volume if its not already in the cache
            VolumeInfo newInfo = null;
            // A positive id selects lookup by id; zero or a negative id falls back to the name, so
            // callers pass 0 when they only know the name.
            if (Id > 0)
            {
                // Check and insert are separate steps, so two requests for an uncached volume can
                // both fetch it; the later write simply overwrites the earlier one.
                if (m_volInfosById.ContainsKey(Id))
                    return;
                else
                    newInfo = GetInfo(Id, session);
            }
            else 
            {
                if (m_volInfosByName.ContainsKey(name))
                    return;
                else
                    newInfo = GetInfo(name, session);
            }
            // Access rights are only fetched when the volume itself was found.
            VolumeSecurity newSecurity = (null != newInfo) ? GetAccessControl(newInfo.Id, session) : null;

            // Add new values to the proper dictionaries
            if (null != newInfo)
            {
                m_volInfosById[newInfo.Id] = newInfo;
                m_volInfosByName[newInfo.Name] = newInfo;
            }
            if (null != newSecurity)
            {
                // Security is stored under the same id and name as the info, keeping all four
                // dictionaries keyed alike.
                m_volSecById[newInfo.Id] = newSecurity;
                m_volSecByName[newInfo.Name] = newSecurity;
            }
        }
        /// <summary>
        /// Removes the cached data about a volume from memory.
        /// </summary>
        /// <param name="Id">The Id of the volume to remove from the cache.</param>
        public void RemoveFromCache(int Id)
        {
            VolumeInfo info = null;
            VolumeSecurity sec = null;
            // Name keys are read from the cached info, so a volume only removable by id must
            // already be in the id dictionary.
            if (m_volInfosById.TryGetValue(Id, out info))
            {
                m_volInfosById.TryRemove(Id, out info);
                m_volInfosByName.TryRemove(info.Name, out info);
                m_volSecById.TryRemove(Id, out sec);
                m_volSecByName.TryRemove(info.Name, out sec);
            }
        }
        public VolumeInfo GetVolumeInfo(int Id, Session session)
        {
            // An empty name is passed because the id branch never reads it.
            CacheVolume(Id, "", session);
            VolumeInfo ret;
            m_volInfosById.TryGetValue(Id, out ret);
            return ret;
        }

        public VolumeInfo GetVolumeInfo(string name, Session session)
        {
            CacheVolume(0, name, session);
            VolumeInfo ret;
            m_volInfosByName.TryGetValue(name, out ret);
            return ret;
        }

        public VolumeSecurity GetVolumeSecurity(int Id, Session session)
        {
            CacheVolume(Id, "", session);
            VolumeSecurity ret;
            m_volSecById.TryGetValue(Id, out ret);
            return ret;
        }

        public VolumeSecurity GetVolumeSecurity(string name, Session session)
        {
            CacheVolume(0, name, session);
            VolumeSecurity ret;
            m_volSecByName.TryGetValue(name, out ret);
            return ret;
        }

        /// <summary>
        /// The list is built once and then returned to every caller and session; callers share the
        /// same instance, and it is never refreshed after the first build.
        /// </summary>
        public List<VolumeInfo> GetWritableVolumes(Session session)
        {
            // The lock makes sure only one caller enumerates the volumes while the list is null.
            using (new LockWrapper(m_writableVolumeLock))
            {
                if (m_writableVolumes == null)
                {
                    m_writableVolumes = new List<VolumeInfo>();
                    using (VolumeInfoReader reader = EnumAll(VolumeReaderOptions.ActiveOnly, session))
                    {
                        foreach (VolumeInfo volumeInfo in reader)
                        {
                            // We don't currently support shortcut volumes, so those should not be included
                            if (volumeInfo.SourceVolumeId == 0) 
                            {
                                m_writableVolumes.Add(volumeInfo);
                            }
                        }
                    }
                }
                return m_writableVolumes;
            }
        }
    }
}
