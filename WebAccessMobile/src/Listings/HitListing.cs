/*
 * Defines a generic base class that pages through context hits from a repository listing and hands
 * each page back as a dictionary holding a total and a list of rows. A subclass supplies
 * CreateInternalListing, which must set m_listing, and CreateRow, which builds one row for a
 * 1-based index. GetPage and RowCount build m_listing on first use, then read its row count.
 * GetPage loads one range of hits, builds a row for each index in that range, and clears the
 * listing's cache afterwards. The repository is looked up by name when the object is constructed.
 */
using System;
using System.Collections.Generic;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile;
using Obnevio.RepositoryAccess;
using System.Web;
using System.Web.SessionState;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;

namespace Obnevio.WebAccessMobile.Listings
{
	[Serializable]
	public abstract class HitListing<T> : IDisposable where T : HitListing<T>.Row
	{
		private const string keyTotal = "total";
		private const string keyRows = "rows";
        /// <summary>
        /// Used instead of PAGE_SIZE for any device type other than Computer.
        /// </summary>
        protected const int PAGE_SIZE_IPAD = 20;

        /// <summary>
        /// Stays null until CreateInternalListing sets it; Initialized, RowCount and GetPage all
        /// test this field to decide whether the listing must be built first.
        /// </summary>
        [NonSerialized]
		protected ContextHitListing m_listing = null;

        [NonSerialized]
        protected HttpSessionState sesson;

        protected WAMRepository repo;

        [NonSerialized]
        protected HttpSessionState m_session = null;

		protected int PAGE_SIZE = 50;

		/// <summary>
		/// Resolves the repository by name through the connection manager of this session's
		/// WebAccessMobileSession, so later rows can use repo.Name.
		/// </summary>
		protected HitListing(string repoName, HttpSessionState context)
		{
            sesson = context;
            WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(context);
            repo = wamSession.ConnectionManager.GetRepositoryByName(repoName);
		}

		public bool Initialized { get { return m_listing != null; } }

        /// <summary>
        /// Reads the session of the current request, not the one passed to the constructor; GetPage
        /// locks on this object.
        /// </summary>
        protected HttpSessionState Session { get { return HttpContext.Current.Session; } }

		/// <summary>
		/// Builds the listing on demand; returns 0 when the subclass leaves m_listing null.
		/// </summary>
		public int RowCount
		{
			get
			{
				if (m_listing == null)
					this.CreateInternalListing();

				if (m_listing == null)
					return 0;

				return m_listing.RowCount;
			}
		}

        public virtual Page GetPage(int pageIndex)
		{
			Page page = new Page();
            lock (Session)
            {
                #region ipad
                int pageSize = PAGE_SIZE;
                if (WAMConnectionManager.GetDeviceType(HttpContext.Current.Request) != (int)Obnevio.WebAccessMobile.Model.DeviceType.Computer)
                {
                    pageSize = PAGE_SIZE_IPAD;
                }
                #endregion

                // As in the entry listing, a listing that is still null after this call yields
                // an empty page.
                if (m_listing == null)
                {
                    this.CreateInternalListing();
                } 

                if (m_listing == null)
                {
                    page.Rows = new List<T>();
                    return page;
                }

                page.TotalRows = m_listing.RowCount;
                // Row indexes are 1-based: with pageIndex 2 and pageSize 20, startRow is 41, and
                // with 45 rows endRow is min(60, 45) = 45.
                int startRow = (pageIndex * pageSize) + 1;
                
                int endRow = Math.Min(startRow + pageSize - 1, m_listing.RowCount);

                // A page past the end, such as pageIndex 3 with 45 rows (startRow 61), returns an
                // empty list while TotalRows still reports 45.
                if (startRow > m_listing.RowCount)
                {
                    page.Rows = new List<T>();
                    return page;
                }

                // Loads the hit data for the range before CreateRow reads it by index; this is
                // skipped when the listing is empty.
                if (m_listing.RowCount != 0)
                    m_listing.GetContextHits(startRow, pageSize);

                List<T> rows = new List<T>();
                for (int i = startRow; i <= endRow; ++i)
                {
                    try
                    {
                        rows.Add(this.CreateRow(repo.Name, i) as T);
                    }
                    catch (Exception e)
                    {
                    }
                }

                // Runs only after every row has been built, since the rows read the loaded range.
                m_listing.ClearCache();

                page.Rows = rows;
            }
			return page;
		}

		public virtual void Refresh()
		{
			this.CreateInternalListing();
		}

		protected abstract void CreateInternalListing();

		protected abstract void CreateInternalListingFiltered( int filter );

		protected abstract Row CreateRow( string repoName, int i);


		public class Row : SerializableDictionary<string, object>
		{
			public Row() : base() { }
			public Row(string repoName, int i, HitListing<T> m_listings)
			{
			}
		}

		public class Page : SerializableDictionary<string, object>
		{
			public Page()
			{
				// Setting the total here means the "total" key is present even on a page that
				// returns early.
				TotalRows = 0;
			}
			public int TotalRows
			{
				set { this[keyTotal] = value; }
			}
			public List<T> Rows
			{
				get { return this[keyRows] as List<T>; }
				set { this[keyRows] = value; }
			}
		}

		public abstract void Dispose();
	}
}
