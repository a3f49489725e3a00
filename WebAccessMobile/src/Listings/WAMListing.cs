/*
 * Defines a generic base class for sorted entry listings, served either a page at a time or all at
 * once. A subclass builds m_listing from the stored sort type and creates one row per 1-based
 * index. GetPage, GetAllRows and RowCount build the listing on first use. The overload of GetPage
 * that takes a library ID replaces m_listing with a listing of that user area, using a fixed set
 * of columns. Every read locks the current session, loads a range of rows, builds row objects for
 * it, and clears the listing's cache afterwards. The repository is marked NonSerialized, so after
 * deserialization it must be looked up again, either by Init or by the library-ID overload.
 */
using System;
using System.Collections.Generic;
using Obnevio.WebAccessMobile;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileCommon;
using System.Web;
using Obnevio.RepositoryAccess;
using System.Web.SessionState;

namespace Obnevio.WebAccessMobile.Listings
{
	[Serializable]
	public abstract class WAMListing<T> : IDisposable where T : WAMListing<T>.Row
	{
		private const string keyTotal = "total";
		private const string keyRows = "rows";
		protected const int PAGE_SIZE_IPAD = 20;

        [NonSerialized]
		protected EntryListingBase m_listing = null;

        [NonSerialized]
        protected WAMRepository repo;

        protected string repoName;
        /// <summary>
        /// The sort type passed to every CreateInternalListing call, including the calls made by
        /// Refresh and GetAllRows.
        /// </summary>
        protected ListSortingType m_sort;

		protected int PAGE_SIZE = 50;

		protected WAMListing(string repoName, HttpSessionState context, ListSortingType lsort)
		{
            this.repoName = repoName;
            this.m_sort = lsort;
            WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(context);
            this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName);
        }

        /// <summary>
        /// Lets a caller check whether a kept listing was built with the sort type it now needs, so
        /// it can reuse the listing rather than build a new one.
        /// </summary>
        public virtual bool theSameSort(ListSortingType lsort)
        {
            if (lsort == this.m_sort) return true;
            return false;
        }

        /// <summary>
        /// Re-binds the repository name and looks the repository up again in the given session's
        /// connection manager; it does not rebuild m_listing.
        /// </summary>
        public void Init(string repoName, HttpSessionState context)
        {
            this.repoName = repoName;
            WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(context);
            this.repo = wamSession.ConnectionManager.GetRepositoryByName(repoName);
        }

		public virtual bool Initialized
		{
			get{ return m_listing != null; }
		}

		public virtual int RowCount
		{
			get
			{
				if (m_listing == null)
					this.CreateInternalListing(m_sort);

				if (m_listing == null)
					return 0;

				return m_listing.RowCount;
			}
		}

        public virtual Page GetPage(int pageIndex)
		{
			Page page = new Page();
            lock (HttpContext.Current.Session)
            {
                // Uses 50 rows per page for Computer devices and 20 for every other device type.
                int pageSize = PAGE_SIZE;

                #region ipad
                if (WAMConnectionManager.GetDeviceType(HttpContext.Current.Request) != (int)Obnevio.WebAccessMobile.Model.DeviceType.Computer)
                {
                    pageSize = PAGE_SIZE_IPAD;
                }
                #endregion

                #region ipad add on
                // For example, pageIndex 1 with 20 rows per page gives startRow 21, because row
                // indexes start at 1.
                int startRow = (pageIndex * pageSize) + 1;
                #endregion

                if (m_listing == null)
                {
                    this.CreateInternalListing(m_sort);
                    // In this case the page holds only TotalRows = 0, and its Rows entry is never
                    // assigned.
                    if (m_listing == null)
                        return page;
                }

                // The last index is clamped to RowCount: for startRow 21, a page size of 20 and 30
                // rows, endRow is 30.
                int endRow = Math.Min(startRow + pageSize - 1, m_listing.RowCount);
                page.TotalRows = m_listing.RowCount;

                if (startRow > m_listing.RowCount)
                {
                    page.Rows = new List<T>();
                    return page;
                }

                if (m_listing.RowCount != 0)
                    m_listing.GetRowsData(startRow, pageSize);

                List<T> rows = new List<T>();
                for (int i = startRow; i <= endRow; ++i)
                {
                    try
                    {
                        rows.Add(this.CreateRow(repoName, i) as T);
                    }
                    catch (Exception e)
                    {
                    }
                }

                // The cache is cleared only after all rows in the range have been built from it.
                m_listing.ClearCache();

                page.Rows = rows;
            }
			return page;
		}

        /// <summary>
        /// get all rows of current Listing
        /// its purpose is to supports paging templates  
        /// </summary>
        /// <returns>page contains all rows of current listing</returns>
        public virtual List<T> GetAllRows()
        {
            List<T> rows = new List<T>();
            lock (HttpContext.Current.Session)
            {    
                if (m_listing == null)
                {
                    this.CreateInternalListing(this.m_sort);
                    if (m_listing == null)
                        return rows;
                }

                // Covers rows 1 through RowCount in one request; an empty listing skips the data
                // load, and the loop then runs zero times.
                int startRow = 1;
                int endRow = m_listing.RowCount;
                if (m_listing.RowCount != 0)
                    m_listing.GetRowsData(startRow, m_listing.RowCount);

                for (int i = startRow; i <= endRow; ++i)
                {
                    try
                    {
                        rows.Add(this.CreateRow(repoName, i) as T);
                    }
                    catch (Exception e)
                    {
                    }
                }

                m_listing.ClearCache();
            }
            return rows;
        }

		#region ipad
		public virtual Page GetPage(int pageIndex,int libraryID)
		{
			Page page = new Page();
            // When the object was deserialized, repo is null, so it is resolved again from the
            // current session before the user area is read.
            if (this.repo == null)
            {
                WebAccessMobileSession wamSession = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
                this.repo = wamSession.ConnectionManager.GetRepositoryByName(this.repoName);
            }
			lock( HttpContext.Current.Session)
			{
				int pageSize = PAGE_SIZE;
				if (WAMConnectionManager.GetDeviceType(HttpContext.Current.Request) != (int)Obnevio.WebAccessMobile.Model.DeviceType.Computer)
				{
					pageSize = PAGE_SIZE_IPAD;
				}
                
                if (m_listing == null)
                {
                    this.CreateInternalListing(m_sort);
                } 
				// Reads the user area for libraryID through the repository's session; its listing
				// then takes the place of m_listing.
				UserAreaInfo info = UserArea.GetInfo(libraryID, this.repo.Session);
				EntryListingSettings settings = new EntryListingSettings();
				// These system columns are requested so that the rows built for this listing can
				// read entry metadata such as type, size, owner and times.
				settings.AddColumn(SystemColumn.EdocLastPage);
                settings.AddColumn(SystemColumn.ElectronicDocument);
                settings.AddColumn(SystemColumn.CheckedOut);
                settings.AddColumn(SystemColumn.OwnerName);
                settings.AddColumn(SystemColumn.ModifiedTime);
                settings.AddColumn(SystemColumn.CreationTime);
                settings.AddColumn(SystemColumn.Templatename);
                settings.AddColumn(SystemColumn.AnnoSize);
                settings.AddColumn(SystemColumn.ParentID);
                settings.AddColumn(SystemColumn.NumberOfPages);
                settings.AddColumn(SystemColumn.DiskSpaceUsed);
                settings.AddColumn(SystemColumn.ShortcutID);
                settings.AddColumn(SystemColumn.CreatorName);
                settings.AddColumn(SystemColumn.ModifierName);
                settings.AddColumn(SystemColumn.DocumentType);
                settings.AddColumn(SystemColumn.VoiceAnnotationStorage);
                settings.AddColumn(SystemColumn.VoiceAnnoSize);
                settings.AddColumn(SystemColumn.EntryType);
                settings.AddColumn(SystemColumn.VolumeName);
                settings.AddColumn(SystemColumn.CreatorID);
                settings.AddColumn(SystemColumn.ModifierID);
                settings.AddColumn(SystemColumn.OwnerID);
                settings.AddColumn(SystemColumn.ScreenAnnotationStorage);
                settings.AddColumn(SystemColumn.UnrenderedEdocSize);
				// Only for the user area with this exact name, three extra UA columns are added
				// and the sort is set to UAType in ascending order.
				if (info.Name.Equals("{CB414B2B-F51B-4cef-ACF1-C54ACA333A40}"))
				{
					settings.AddColumn(new ColumnSpecifier(SystemColumn.UAThumbnailKey));
					settings.AddColumn(new ColumnSpecifier(SystemColumn.UATileText));
					settings.AddColumn(new ColumnSpecifier(SystemColumn.UAType));
					settings.SortColumn = new ColumnSpecifier(SystemColumn.UAType);
					settings.SortDirection = SortDirection.Ascending;
				}
				settings.AddColumn(SystemColumn.Name);

				settings.SetSortColumn(SystemColumn.ParentID);
				settings.GroupByEntryType = true; //Enabled with Repository Access 9.1

				// Overwrites whatever m_listing held before, so later calls to RowCount or to the
				// other GetPage overload use this user area listing until Refresh rebuilds it.
				m_listing = info.GetEntryListing(settings);


				page.TotalRows = m_listing.RowCount;

				// The paging from here on follows the same 1-based arithmetic as GetPage(int).
				int startRow = (pageIndex * pageSize) + 1;
				int endRow = Math.Min(startRow + pageSize - 1, m_listing.RowCount);

				if (startRow > m_listing.RowCount)
				{
					page.Rows = new List<T>();
					return page;
				}

				if (m_listing.RowCount != 0)
					m_listing.GetRowsData(startRow, pageSize);

				List<T> rows = new List<T>();
				for (int i = startRow; i <= endRow; ++i)
				{
					try
					{
						rows.Add(this.CreateRow(repoName, i) as T);
					}
					catch (Exception e)
					{
					}
				}

				m_listing.ClearCache();

				page.Rows = rows;
			}
			return page;
		}
		#endregion

		protected abstract void CreateInternalListing(ListSortingType lsort);

		protected abstract void CreateInternalListingFiltered(int filter, ListSortingType lsort);

		protected abstract Row CreateRow(string repoName, int i);


		[Serializable]
		public class Row : SerializableDictionary<string, object>
		{
			public Row() : base() { }
			public Row(string repoName, int i, WAMListing<T> m_listings)
			{
			}
		}

		public class Page : SerializableDictionary<string, object>
		{
			public Page()
			{
				TotalRows = 0;
			}
			public int TotalRows
			{
				// Casts the stored value back to int; the constructor stores 0, so the key exists
				// from the start.
				get { return (int) this[keyTotal]; }
				set { this[keyTotal] = value; }
			}
			public List<T> Rows
			{
				get { return this[keyRows] as List<T>; }
				set { this[keyRows] = value; }
			}
		}

        /// <summary>
        /// Rebuilds m_listing with the stored sort type, dropping any listing loaded earlier.
        /// </summary>
        public virtual void Refresh()
        {
            this.CreateInternalListing(this.m_sort);
        }

        public abstract void Dispose();
	}
}
