/*
 * Wraps one repository connection (a Session, its registration and a token) and routes most cached
 * lookups to a RepositoryCacheManager kept in a static map keyed by a per-instance InstanceGuid.
 * The constructor creates the guid and registers a manager. Cache-backed properties go through the
 * private RepositoryCacheManager getter, which re-adds a manager if the entry has been removed.
 * Custom serialization carries the session, token, registration, ids, display name and session log
 * level, and the deserializing constructor restores tracing and KeepAlive. Teardown goes through
 * Destroy, which calls TerminateConnection and then ClearCache; the static TrimCache and
 * DeleteSessionCache act on every instance's manager at once.
 */
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.RepositoryAccess.Workflow;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Configurations;
using LfPortable.Security.Principal;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Web.Util;
using WebAccessMobileCommon.Metadata;
using WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobileCommon.Connection
{
	[Serializable]
	public class WAMRepository : System.Runtime.Serialization.ISerializable
	{
		#region members
		/// <summary>
		/// Static, so it is shared by every instance in the process and is not part of the
		/// serialized state; a deserialized instance finds its manager again only through the
		/// restored InstanceGuid.
		/// </summary>
		private static ConcurrentDictionary<Guid, RepositoryCacheManager> globalRepositoryCacheMap = new ConcurrentDictionary<Guid, RepositoryCacheManager>();
		private RepositoryRegistration m_repoReg;
		private Session m_session;

		public string AccountId
		{
			get;
			set;
		}

		private string m_displayName = "";
		private Guid m_repoGuid = Guid.Empty;
		private string m_token;
		/// <summary>
		/// Not serialized; after deserialization the OpenEntries getter rebuilds it lazily.
		/// </summary>
		[NonSerialized]
		private WAMOpenEntries m_OpenEntries;
		[NonSerialized]
		private List<TrusteeListItem> m_TrusteeSearchResults;
		#endregion

		#region constructor/destructor
		/// <summary>
		/// Each call makes a fresh InstanceGuid, so two wrappers around the same session get
		/// separate cache managers.
		/// </summary>
		public WAMRepository(Session sess, RepositoryRegistration repoReg, string sessionId, string token)
		{
			m_session = sess;
			m_repoReg = repoReg;
			SessionID = sessionId;
			InstanceGuid = Guid.NewGuid();
			m_token = token;
			globalRepositoryCacheMap[InstanceGuid] = new RepositoryCacheManager(this);
		}

		public void Destroy()
		{
			TerminateConnection();
			ClearCache(true);
		}

		/// <summary>
		/// Returns true only when a session was present and closed. The cache manager is removed
		/// and cleared before the session is dropped, and the token is emptied either way.
		/// </summary>
		internal bool TerminateConnection()
		{
			Session sess = m_session;
			globalRepositoryCacheMap.TryRemove(InstanceGuid, out RepositoryCacheManager manager);
			if (manager != null)
			{
				manager.Clear(true);
			}
			m_session = null;
			m_token = string.Empty;
			if (sess != null)
			{
				sess.Close();
				sess = null;
				return true;
			}

			return false;
		}
		#endregion

		#region constructor/destructor used for serialization
		/// <summary>
		/// Field initializers also run in the serialization constructor, so these locks and
		/// AuditCountLock exist on deserialized instances too.
		/// </summary>
		[NonSerialized]
		public readonly object ActiveFolderListingLock = new object();
		[NonSerialized]
		private readonly object m_TrusteeSearchResultsLock = new object();
		/// <summary>
		/// The keys read here must match the names written in GetObjectData. m_repoGuid is not
		/// carried over and is re-read from Session on first use of Guid.
		/// </summary>
		protected WAMRepository(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			m_session = (Session)info.GetValue("Session", typeof(Session));
			m_token = (string)info.GetValue("Token", typeof(string));
			m_repoReg = (RepositoryRegistration)info.GetValue("RepositoryRegistration", typeof(RepositoryRegistration));
			SessionID = (string)info.GetValue("SessionID", typeof(string));
			InstanceGuid = (Guid)info.GetValue("InstanceGuid", typeof(Guid));
			m_displayName = (string)info.GetValue("DisplayName", typeof(string));
			int sessionLogLevel = (int)info.GetValue("SessionLogLevel", typeof(int));

			// Tracing is restored only for a positive saved level, and only when it is not already
			// enabled for this session id.
			if (sessionLogLevel > 0 && !Util.AppServerLogger.IsSessionTracingEnabled(SessionID))
			{
				Util.AppServerLogger.EnableSessionTracing(SessionID, (WAMLoggingOptions.LogLevel)sessionLogLevel, this);
			}
			
			// If Session was serialized/deserialized then Session.KeepAlive must be manually set to true in order to prevent the session from being closed early by the .NET GC.
			if (m_session != null && m_session.IsAuthenticated)
			{
				m_session.KeepAlive = true;
			}
		}

		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
		{
			info.AddValue("Session", m_session);
			info.AddValue("Token", m_token);
			info.AddValue("RepositoryRegistration", m_repoReg);
			info.AddValue("SessionID", SessionID);
			info.AddValue("InstanceGuid", InstanceGuid);
			info.AddValue("DisplayName", m_displayName);
			// Saved as an int and cast back to WAMLoggingOptions.LogLevel on deserialization.
			info.AddValue("SessionLogLevel", AppServerLogger.GetSessionLogLevel(SessionID));
		}

		#endregion
		#region properties
		public string SessionID { get; private set; }
		public Guid InstanceGuid { get; private set; }
		public RepositoryRegistration RepoReg { get { return m_repoReg; } }
		public WAMSettingsCache SettingsCache
		{
			get
			{
				return RepositoryCacheManager.SettingsCache;
			}
		}

		public string GetTrusteeAttribute(string attributeName)
		{
			return SettingsCache.GetUserSettings(this, true).GetUserAttribute(attributeName, false);
		}

		public string Name
		{
			get
			{
				if (m_repoReg != null)
				{
					return m_repoReg.Name;
				}
				return "";
			}
		}

		public TrusteeInfo TrusteeInfo
		{
			get
			{
				return RepositoryCacheManager.GetTrusteeInfo(this);
			}
		}

		public UserInfo LFUserInfo
		{
			get
			{
				return RepositoryCacheManager.GetLFUserInfo(this);
			}
		}

		public string[] UserGroups
		{
			get
			{
				return RepositoryCacheManager.GetGroups(this);
			}
		}

		public EffectiveAccessTokenInfo EffectiveAccessTokenInfo
		{
			get
			{
				return RepositoryCacheManager.GetEffectiveAccessTokenInfo(this);
			}
		}

		public string GetAccountName(SecurityIdentifier sid)
		{
			return RepositoryCacheManager.GetAccountName(this, sid);
		}

		public Server Server
		{
			get
			{
				return RepositoryCacheManager.GetServer(this);
			}
		}

		public bool IsNullSession()
		{
			return m_session == null;
		}

		/// <summary>
		/// Throws ConnectionException with the repository name once TerminateConnection has nulled
		/// the session; use IsNullSession to test without throwing.
		/// </summary>
		public Session Session
		{
			get
			{
				if (m_session == null)
				{
					throw new ConnectionException(Name);
				}
				return m_session;
			}
		}

		public bool MatchingSession(Session otherSession)
		{
			// Two wrappers that both lack a session do not count as matching; otherwise sessions
			// are compared by Guid alone.
			if (m_session == null || otherSession == null)
			{
				return false;
			}
			return (m_session.Guid == otherSession.Guid);
		}

		public string Token { get { return m_token; } }

		private RepositoryCacheManager RepositoryCacheManager
		{
			get
			{
				var repositoryCacheMap = globalRepositoryCacheMap;
				// ConcurrentDictionary.GetOrAdd may call the factory more than once under
				// contention, but only one manager is stored and returned for the key.
				return repositoryCacheMap.GetOrAdd(InstanceGuid, manager => new RepositoryCacheManager(this));

			}
		}

		/// <summary>
		/// Removes cached data that has not been used for at least the given timespan.
		/// </summary>
		/// <param name="maxAge">The TimeSpan that a cache item must last in the cache before being deleted.</param>
		public static void TrimCache(TimeSpan maxAge)
		{
			// Keys are copied with ToArray so entries removed concurrently don't disturb the loop.
			// Each manager is trimmed in its own try, so one failure is logged and the rest are
			// still trimmed.
			foreach (var guid in globalRepositoryCacheMap.Keys.ToArray())
			{
				try
				{
					if (globalRepositoryCacheMap.TryGetValue(guid, out RepositoryCacheManager manager))
					{
						if (manager != null)
						{
							manager.TrimCache(maxAge);
						}
					}
				}
				catch (Exception ex)
				{
					AppServerLogger.LogImportantException(ex);
				}
			}
		}

		/// <summary>
		/// Removes cached data for a give user's session
		/// </summary>
		/// <param name="sessionID">The sessionID that has timed-out</param>
		public static void DeleteSessionCache(string sessionID)
		{
			// Every entry whose manager has the given session id is removed and cleared, so a
			// session that opened several repositories loses all of their caches.
			foreach (Guid guid in globalRepositoryCacheMap.Keys.ToArray())
			{
				if (globalRepositoryCacheMap.TryGetValue(guid, out RepositoryCacheManager manager))
				{
					if (manager.SessionID == sessionID)
					{
						globalRepositoryCacheMap.TryRemove(guid, out manager);
						if (manager != null)
						{
							try
							{
								manager.Clear(true);
							}
							catch (Exception ex)
							{
								AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Clears the caches
		/// </summary>
		internal void ClearCache(bool disposing = true)
		{
			// After the manager is cleared, the trustee search results are dropped and all open
			// entries are closed. A failure in CloseAll is logged rather than thrown.
			RepositoryCacheManager.Clear(disposing);
			m_TrusteeSearchResults = null;

			try
			{
				OpenEntries.CloseAll();
			}
			catch (Exception ex)
			{
				AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Entry, "ClearCache/OpenEntries.CloseAll");
			}
		}

		/// <summary>
		/// Checks to see if specified entries are cached. If so, the cached object is synced with the repository.
		/// </summary>
		/// <param name="id">the doclist of documents to re-sync</param>
		public void RefreshCachedEntriesIfOpened(int[] id)
		{
			// A null array is ignored; otherwise each id is passed to OpenEntries.Refresh in array
			// order.
			if (id != null)
			{
				for (int i = 0; i < id.Length; i++)
				{
					OpenEntries.Refresh(id[i]);
				}
			}
		}

		public bool HasPrivilege(Privileges p)
		{
			// Goes through Session, so it throws ConnectionException when no session is held.
			return RepositoryCacheManager.HasPrivilege(p, Session);
		}

		public string DisplayName
		{
			get
			{
				// Computed once and cached in m_displayName, which is also serialized. With server
				// version 1000 or higher the repository's DisplayName option is used, else Name.
				// If both are empty the value stays empty and is looked up again on the next call.
				if (string.IsNullOrEmpty(m_displayName))
				{
					if (Session.ServerVersionNumber >= 1000)
					{
						m_displayName = RepositoryOptions.GetOption("DisplayName", Session);
						if (string.IsNullOrEmpty(m_displayName))
						{
							m_displayName = Name;
						}
					}
					else
					{
						m_displayName = Name;
					}
				}
				return m_displayName;
			}
		}

		public Guid Guid
		{
			get
			{
				// Guid.Empty marks "not yet read". The first call reads Session.Guid and throws if
				// there is no session.
				if (m_repoGuid == Guid.Empty)
				{
					m_repoGuid = Session.Guid;
				}
				return m_repoGuid;
			}
		}

		public RepositoryOptions RepositoryOptions
		{
			get
			{
				return RepositoryCacheManager.GetRepositoryOptions(this);
			}
		}

		public DigitalSignatureCache SignatureCache
		{
			get
			{
				return RepositoryCacheManager.SignatureCache;
			}
		}

		public SignatureImageCache SignatureImageCache
		{
			get
			{
				return RepositoryCacheManager.SignatureImageCache;
			}
		}

		public VolumeCache VolumeCache
		{
			get
			{
				return RepositoryCacheManager.VolumeCache;
			}
		}

		public VersionHistoryCache VersionHistoryCache
		{
			get
			{
				return RepositoryCacheManager.VersionHistoryCache;
			}
		}

		public FieldCache FieldCache
		{
			get
			{
				return RepositoryCacheManager.FieldCache;
			}
		}

		public TagCache TagCache
		{
			get
			{
				return RepositoryCacheManager.TagCache;
			}
		}

        public List<WAMLinkDefinition> LinkDefinitions
		{
			get
			{
				return RepositoryCacheManager.GetLinkDefinitions(this);
			}
		}

		public List<EntryLinkTypeInfo> LinkTypes
		{
			get
			{
				return RepositoryCacheManager.GetLinkTypes(this);
			}
		}

		public List<TagInfo> AuthorizedTags
		{
			get
			{
				return RepositoryCacheManager.GetAuthorizedTags(this);
			}
		}
		public void ClearAuthorizedTags()
		{
			RepositoryCacheManager.ClearAuthorizedTags();
		}

		public WordLocationCache WordLocationCache
		{
			get
			{
				return RepositoryCacheManager.WordLocationCache;
			}
		}

		
		/// <summary>
		/// Gets the WAMOpenEntries object for this repository object.
		/// </summary>
		public WAMOpenEntries OpenEntries
		{
			get
			{
				// Created lazily without locking and not serialized, so each deserialized copy
				// starts with a new, empty WAMOpenEntries.
				if (m_OpenEntries == null)
				{
					m_OpenEntries = new WAMOpenEntries(this);
				}
				return m_OpenEntries;
			}
		}
		
		public PageCache PageCache
		{
			get
			{
				return RepositoryCacheManager.GetPageCache(this);
			}
		}

		public SingleEntryListingCache SingleEntryListingCache
		{
			get
			{
				return RepositoryCacheManager.SingleEntryListingCache;
			}
		}
		public BreadcrumbCache BreadcrumbCache
		{
			get
			{
				return RepositoryCacheManager.BreadcrumbCache;
			}
		}

		/// <summary>
		/// Callers are expected to lock on this object while using the shared TrusteeSearchResults
		/// list.
		/// </summary>
		public object TrusteeSearchResultsLock { get { return m_TrusteeSearchResultsLock; } }
		public List<TrusteeListItem> TrusteeSearchResults
		{
			get
			{
				if (m_TrusteeSearchResults == null)
				{
					m_TrusteeSearchResults = new List<TrusteeListItem>();
				}
				return m_TrusteeSearchResults;
			}
		}

		public Imaging.WAMImageCache DocumentImageCache
		{
			get
			{
				return RepositoryCacheManager.DocumentImageCache;
			}
		}

		public Imaging.WAMBitmapCache WAMBitmapCache
		{
			get
			{
				return RepositoryCacheManager.WAMBitmapCache;
			}
		}

		public BusinessProcessPermissionCache BusinessProcessPermissionCache
		{
			get
			{
				return RepositoryCacheManager.BusinessProcessPermissionCache;
			}
		}

		public Dictionary<string, WAPropertyCollection> TagProperties
		{
			get
			{
				return RepositoryCacheManager.GetTagProperties(this);
			}
		}

		public Dictionary<string, WAPropertyCollection> TemplateProperties
		{
			get
			{
				return RepositoryCacheManager.GetTemplateProperties(this);
			}
		}

		public Dictionary<string, WAPropertyCollection> FieldProperties
		{
			get
			{
				return RepositoryCacheManager.GetFieldProperties(this);
			}
		}

		public class WAAuditCounts
		{
			public int DeleteEdocAuditCount;
			public int DeleteEntryAuditCount;
			public int DeleteVersionsAuditCount;
			public int DeletePagesAuditCount;
		}

		/// <summary>
		/// Double-checked initialization: the flag is tested outside and again inside the lock, so
		/// only the first caller queries audit reasons. AuditCounts is assigned before the flag is
		/// set.
		/// </summary>
		public readonly ReaderWriterLockSlim AuditCountLock = new ReaderWriterLockSlim();
		private bool InitializedAuditCounts = false;
		private WAAuditCounts AuditCounts = null;
		public WAAuditCounts GetAuditCounts()
		{
			if (!InitializedAuditCounts)
			{
				using (new LockWrapper(AuditCountLock))
				{
					if (!InitializedAuditCounts)
					{
						WebAccessMobileCommon.Connection.WAMRepository.WAAuditCounts wac = new WAAuditCounts();

						try
						{
							// The AE_DELETEENTRY flag in the success audit mask controls the edoc,
							// entry and version counts. A null reader counts as 0, and Count()
							// enumerates the whole reader.
							if (Session.SuccessAuditMask.HasFlag(AuditClasses.AE_DELETEENTRY))
							{
								using (var reader = Auditing.GetAuditReasons(m_session.LFUserIdentity, AuditEventType.DeleteEdoc, m_session))
								{
									wac.DeleteEdocAuditCount = reader == null ? 0 : reader.Count();
								}

								using (var reader = Auditing.GetAuditReasons(m_session.LFUserIdentity, AuditEventType.DeleteEntry, m_session))
								{
									wac.DeleteEntryAuditCount = reader == null ? 0 : reader.Count();
								}

                                using (var reader = Auditing.GetAuditReasons(m_session.LFUserIdentity, AuditEventType.DeleteVersion, m_session))
                                {
                                    wac.DeleteVersionsAuditCount = reader == null ? 0 : reader.Count();
                                }
                            }

							// The page-deletion count depends on the separate AE_DELETEPAGES flag.
							if (Session.SuccessAuditMask.HasFlag(AuditClasses.AE_DELETEPAGES))
							{
								using (var reader = Auditing.GetAuditReasons(m_session.LFUserIdentity, AuditEventType.DeletePage, m_session))
								{
									wac.DeletePagesAuditCount = reader == null ? 0 : reader.Count();
								}
							}
						}
						catch (Exception ex)
						{
							// Audit count exceptions come from insuffucient privileges but we could also receive errors on connections which use OAuth, during which
							// security privileges are checked. Therefore, we treat this exception as "Generic".
							AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
						}

						// This runs even after an exception, so counts gathered before the failure
						// are kept, the rest stay 0, and the query is never retried for this
						// instance.
						AuditCounts = wac;
						InitializedAuditCounts = true;
					}
				}
			}
			return AuditCounts;
		}

		public static Server GetServer(string serverName, string ssl)
		{
			// "1" or "true" in any case turns SSL on; any other text such as "yes" turns it off.
			bool useSsl = ssl.Equals("1", StringComparison.InvariantCultureIgnoreCase) || ssl.Equals("true", StringComparison.InvariantCultureIgnoreCase);
			return GetServer(serverName, useSsl);
		}

		public static Server GetServer(string serverName, bool useSsl)
		{
			Server returnServer = null;
			// For example, "host:8443" becomes Server("host", 8443, useSsl), while "host" uses the
			// one-argument constructor and then sets IsConnectionSecure. Parts after a second
			// colon are ignored, and a port that is not a number makes Convert.ToInt32 throw.
			string[] serverAndPort = serverName.Split(':');
			// just the server name
			if (serverAndPort.Length == 1)
			{
				returnServer = new Server(serverName);
				returnServer.IsConnectionSecure = useSsl;
			}
			// includes port number
			else
			{
				returnServer = new Server(serverAndPort[0], Convert.ToInt32(serverAndPort[1]), useSsl);
			}
			return returnServer;
		}

		#endregion  
	}
}
