/*
 * Keeps a local SQLite file with a capped log of device actions, a table of device details and a
 * cache of uploaded-file entries, and turns the log into filtered, paged results for a web page.
 * Each database method opens its own connection through NewSqliteConnection, and most first call
 * InitSqlite, which creates the file, tables and trigger once per process. Search state lives in
 * static fields: UpdateSearchQuery stores the WHERE clause and setEntryshownumber the page size,
 * both read by LogSqliteIndexCount and the two log readers, so the clause must be set before those
 * run. Many methods swallow database errors and return defaults.
 */
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// The Logger will record all the device login/logout behaviors and store it locally to a sqlite file
    /// </summary>
    public static class WAMLogger
    {
        /// <summary>
        /// True once InitSqlite has made its one attempt at creating the schema; read and written
        /// under _dbLock.
        /// </summary>
        private static bool _initilized = false;

        /// <summary>
        /// Cache of the Devices table keyed by deviceid, rebuilt in full by GetDeviceSqliteList and
        /// read by GetLogSqliteList for cell tooltips; it stays null until the first rebuild.
        /// </summary>
        private static Dictionary<string, DeviceInfo> DeviceList;
        /// <summary>
        /// Last SELECT text built by GetLoggingResult or GetLogSqliteList, with the current WHERE
        /// clause inlined and the paging left as bound parameters.
        /// </summary>
        public static string dbSearchQuery;
        /// <summary>
        /// WHERE clause text set by UpdateSearchQuery, either 1=1 or conditions joined by and;
        /// until that method runs it is null, and the queries that embed it end in a bare WHERE.
        /// </summary>
        private static string _whereClause;

        /// <summary>
        /// One Devices row with its times already converted to local display text.
        /// </summary>
        class DeviceInfo {
            public string deviceid;
            public string devicename;
            public string devicetype;
            public string osversion;
            public string createtime;
            public string lastlogintime;
            public DeviceInfo(string deviceid,string devicename,string devicetype,string osversion,string appversion,string createtime,string lastlogintime) {
                this.deviceid = deviceid;
                this.devicename = devicename;
                this.devicetype = devicetype;
                this.osversion = osversion;
                this.createtime = createtime;
                this.lastlogintime = lastlogintime;
            }
            
            public string DeviceInfoString {
                get {
                    // Any devicetype other than "0", empty included, is shown as Pad.
                    string t = (devicetype == "0") ? "Phone" : "Pad";
                    // Multi-line text that GetLogSqliteList puts in the title attribute of the
                    // device-ID cell.
                    return String.Format("Device ID : {0}\nDevice Name : {1}\nDevice Type : {2}\nOS Version : {3}\nCreate Time : {4}\nLast Login Time : {5}",deviceid,devicename,t,osversion,createtime,lastlogintime);
                }
            }
        }

        /// <summary>
        /// One log row as built by GetLoggingResult; title is never filled there, and action holds
        /// the translated text rather than the stored key.
        /// </summary>
        public class LoggingRecord
        {
            public string username { get; set; }
            public string deviceid { get; set; }
            public string title { get; set; }
            public string action { get; set; }
            public string repository { get; set; }
            public string formserver { get; set; }
            public string actiontime { get; set; }
        }

        public static int LogSqliteIndexPerRow {
            get {
                return 5;
            }
        }

        /// <summary>
        /// Swaps the StringTable keys in timeQueryList for their translated texts in the same
        /// order. UpdateSearchQuery matches a time choice by its position in this array and
        /// GetQueryList fills the time list from it, so when the page shows translated choices this
        /// must run before both.
        /// </summary>
        public static void UpdateTimeQueryStrings() {
            timeQueryList = new string[] { StringTable.GetString("DEVICES_SEARCH_TIME_ANYTIME"),
                                           StringTable.GetString("DEVICES_SEARCH_TIME_PASTHOUR"),
                                           StringTable.GetString("DEVICES_SEARCH_TIME_PASTDAY"),
                                           StringTable.GetString("DEVICES_SEARCH_TIME_PASTWEEK"),
                                           StringTable.GetString("DEVICES_SEARCH_TIME_PASTMONTH"),
                                           StringTable.GetString("DEVICES_SEARCH_TIME_CUSTOMRANGE") };
        }

        /// <summary>
        /// Number of pages for the current filter: matching rows divided by maxEntriesToShow,
        /// rounded up. With 23 rows and 10 per page, (23 + 9) / 10 = 3; with 0 rows, (0 + 9) / 10 =
        /// 0.
        /// </summary>
        public static int LogSqliteIndexCount{
            get {
                // Stays 1 when the query or read fails, for example with a null WHERE clause or a
                // page size of 0.
                int count = 1;
                // This property does not call InitSqlite, so before any other method has run, a
                // missing Logs table makes the query fail and the result stays 1.
                String query = "SELECT COUNT(*) FROM " + dbLogTableName + " WHERE " + _whereClause;
                using (SQLiteConnection dbconnect = NewSqliteConnection())
                { 
                    // Opening sits outside the try, so a failure to open reaches the caller.
                    dbconnect.Open();
                    using (SQLiteCommand command = new SQLiteCommand(query, dbconnect))
                    {
                         try
                        {
                            using (SQLiteDataReader dataReader = command.ExecuteReader())
                            {
                                if (dataReader.Read())
                                    count = (dataReader.GetInt32(0) + maxEntriesToShow - 1) / maxEntriesToShow;
                            }
                            
                        }
                        catch (Exception)
                        {
                            
                        }
                    }
                    dbconnect.Close();
                }
                return count;
            }
        }



        // Initilize the log sqlite file. Create file and tables if not existed
        private static void InitSqlite()
        {
            // The lock plus the flag make schema creation run once even when several requests
            // arrive together.
            lock (_dbLock)
            {
                if (_initilized)
                    return;
                try
                {
                    if (!File.Exists(dbPath))
                        SQLiteConnection.CreateFile(dbPath);
                    using (SQLiteConnection dbconnect = NewSqliteConnection())
                    {
                        dbconnect.Open();

                        // Log connect infomation
                        using (SQLiteCommand command = new SQLiteCommand("create table if not exists " + dbLogTableName
                            + "(id int primary key,sessionid varchar(24), username varchar(25),deviceid varchar(10),action varchar(10),repository text,formserver text,actiontime text)", dbconnect))
                        {
                            // Log rows: id is the slot number from NexEntryId, and actiontime is
                            // filled by CURRENT_TIMESTAMP in LogSqlite.
                            command.ExecuteNonQuery();
                        }

                        // Device infomation table
                        using (SQLiteCommand command = new SQLiteCommand("create table if not exists " + dbDeviceTableName
                            + "(deviceid varchar(10) unique,devicename varchar(25),devicetype varchar(10),osversion varchar(10),appversion varchar(10),createtime text,lastlogintime text)", dbconnect))
                        {
                            // deviceid is unique, which lets GetDeviceSqliteList key DeviceList by
                            // it without duplicate-key errors.
                            command.ExecuteNonQuery();
                        }

                        //Log table max entries control
                        using (SQLiteCommand command = new SQLiteCommand("create trigger if not exists " + dbCircularTriggerName
                            + "before insert on " + dbLogTableName + " begin delete from " + dbLogTableName+ " where id=new.id; end;", dbconnect))
                        {
                            // The trigger deletes the row holding the incoming id before each
                            // insert, so reusing a slot number replaces the old entry instead of
                            // breaking the primary key; with ids cycling through 0 to 999, the log
                            // holds at most 1000 rows.
                            command.ExecuteNonQuery();
                        }

                        // Uploaded file temporary cache table
                        using (SQLiteCommand command = new SQLiteCommand("create table if not exists " + dbUploadTableName
                            + "(token varchar(24) primary key,sessionid varchar(24),savePath text,mimeType text,extension text,fileName text,uploadToken text,expireTime text)", dbconnect))
                        {
                            // Upload cache rows keyed by token, written by AddUploadSqlite, read
                            // by GetUploadList and deleted by RemoveUploadSqlite.
                            command.ExecuteNonQuery();
                        }

                        dbconnect.Close();
                    }

                    
                }
                catch
                {

                }
                // Set outside the try, so a failed creation is not retried by later calls.
                _initilized = true;
            }
        }

        // Open sqlite connection
        private static SQLiteConnection NewSqliteConnection()
        {
            // Same folder as dbPath; when it is missing, both the folder and an empty database
            // file are created before connecting.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obnevio\Mobile");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
                File.Create(dbPath).Dispose();
            }
            // Not enlisted: on Mono a thread that opened a WCF net.tcp host or client keeps an ambient
            // transaction (transaction flow), which kept the file's write lock.
            return new SQLiteConnection(@"Data Source=" + dbPath + ";Enlist=False;");
        }

        // get device infomation from sqlite file (stored in DeviceList)
        public static void GetDeviceSqliteList() {
            // Both log readers go through this method, so the device cache is rebuilt before each
            // page of log rows is built.
            InitSqlite();
            using (SQLiteConnection dbconnect = NewSqliteConnection())
            {
                dbconnect.Open();

                using (SQLiteCommand command = new SQLiteCommand("select * from " + dbDeviceTableName, dbconnect))
                {
                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        // The new dictionary is assigned before the rows are read, so if reading
                        // fails partway, DeviceList holds only the rows read so far.
                        DeviceList = new Dictionary<string, DeviceInfo>();
                        while (dataReader.Read())
                        {
                            
                            // UtcToLocalTime throws on time text not in yyyy-MM-dd HH:mm:ss form,
                            // and nothing here catches it, so one bad row stops the rebuild and
                            // the exception reaches the caller.
                            DeviceList.Add(dataReader["deviceid"].ToString(), new DeviceInfo( dataReader["deviceid"].ToString(), 
                                                                                                dataReader["devicename"].ToString(), 
                                                                                                dataReader["devicetype"].ToString(), 
                                                                                                dataReader["osversion"].ToString(), 
                                                                                                dataReader["appversion"].ToString(),
                                                                                                UtcToLocalTime(dataReader["createtime"].ToString()), 
                                                                                                UtcToLocalTime(dataReader["lastlogintime"].ToString())
                                                                                         ));
                        }
                    }
                }
                dbconnect.Close();
            }
        }

        // record the shift index of sqlite id (loop save log entries).
        private static int _nextEntryId = 0;
        /// <summary>
        /// Slot number of the last log row written. It starts at 0 in each process, so the first
        /// row after a start goes to slot 1 and replaces whatever was stored there.
        /// </summary>
        private static int NexEntryId
        {
            get
            {
                return _nextEntryId;
            }
            set
            {
                lock (entryLock)
                {
                    _nextEntryId = value;
                }

            }
        }

        // Put a new log entry in sqlite file
        public static void LogSqlite(string sessionid, string username, string deviceid, string action, string repository, string formserver)
        {
            // Every failure, opening the database included, is swallowed, so logging does not
            // throw to its caller.
            try
            {
                InitSqlite();
                using (SQLiteConnection dbconnect = NewSqliteConnection())
                {
                    dbconnect.Open();
                    // The next slot wraps at maxEntriesToStore: after slot 999 comes 0. The
                    // counter has already moved on even if the insert below then fails.
                    NexEntryId = (NexEntryId + 1) % maxEntriesToStore;
                    // CURRENT_TIMESTAMP stores UTC text as yyyy-MM-dd HH:mm:ss, the form
                    // UtcToLocalTime parses and UpdateSearchQuery compares against.
                    using (SQLiteCommand command = new SQLiteCommand(
                        "insert into " + dbLogTableName + "(id,sessionid,username,deviceid,action,repository,formserver,actiontime) values(@id,@sessionid,@username,@deviceid,@action,@repository,@formserver,CURRENT_TIMESTAMP)", dbconnect))
                    {
                        command.Parameters.AddWithValue("@id", NexEntryId);
                        command.Parameters.AddWithValue("@sessionid", sessionid);
                        command.Parameters.AddWithValue("@username", username);
                        command.Parameters.AddWithValue("@deviceid", deviceid);
                        // action is stored as passed; readers translate it through StringTable,
                        // and the action filter offers the login and logout keys as its values.
                        command.Parameters.AddWithValue("@action", action);
                        command.Parameters.AddWithValue("@repository", repository);
                        command.Parameters.AddWithValue("@formserver", formserver);
                        command.ExecuteNonQuery();
                    }

                    dbconnect.Close();
                }
            }
            catch
            {

            }
        }

        // set the maximun result shows in the page, need to reload the result search
        public static void setEntryshownumber(int num)
        {
            // The value is the page size for LogSqliteIndexCount and for the offsets and limits of
            // both log readers; 0 makes the page-count division throw, which that property reports
            // as 1.
            maxEntriesToShow = num;
        }

        public static int getEntryshownumber()
        {
            return maxEntriesToShow;
        }

        /// <summary>
        /// Returns one page of matching log rows, newest actiontime first, for a 1-based index:
        /// page 3 with 10 per page skips 20 rows and reads rows 21 to 30. Returns null on any
        /// failure, or an empty list when the page has no rows.
        /// </summary>
        public static List<LoggingRecord> GetLoggingResult(int index = 1) {
            try
            {
                // Rebuilds DeviceList; a device with an unparseable time makes the whole call
                // return null.
                GetDeviceSqliteList();
                using (SQLiteConnection dbconnect = NewSqliteConnection())
                {
                    dbconnect.Open();
                    List<LoggingRecord> recordResult = new List<LoggingRecord>();
                    // The WHERE text from UpdateSearchQuery is inlined, while the offset and limit
                    // are bound parameters.
                    dbSearchQuery = "SELECT * FROM " + dbLogTableName + " WHERE " + _whereClause + " ORDER BY ACTIONTIME DESC" + " LIMIT @myOffset, @myLimit";
                    using (SQLiteCommand command = new SQLiteCommand(dbSearchQuery, dbconnect))
                    {
                        command.Parameters.AddWithValue("@myOffset", maxEntriesToShow * (index - 1));
                        command.Parameters.AddWithValue("@myLimit", maxEntriesToShow);
                        using (SQLiteDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                               LoggingRecord record = new LoggingRecord();
                               record.username = dataReader["username"].ToString();
                               record.deviceid = dataReader["deviceid"].ToString();
                               record.action = StringTable.GetString(dataReader["action"].ToString());
                               record.repository = dataReader["repository"].ToString();
                               record.formserver = dataReader["formserver"].ToString();
                               // actiontime stays in its stored UTC text here, whereas
                               // GetLogSqliteList converts it to local time.
                               record.actiontime = dataReader["actiontime"].ToString();
                               recordResult.Add(record);
                            }
                        }
                    }
                    dbconnect.Close();
                    return recordResult;
                }
            }
            catch (Exception )
            {
            }

            return null;
        }

        // get logged result from sqlite file, display to the table in page
        public static void GetLogSqliteList(Table logTable, int index = 1)
        {
            // Any exception inside the try leaves the table with the rows added up to that point.
            try
            {
                GetDeviceSqliteList();

                // The first row is kept and every later row is removed before the new page is
                // added.
                while (logTable.Rows.Count > 1)
                    logTable.Rows.RemoveAt(1);

                using (SQLiteConnection dbconnect = NewSqliteConnection())
                {
                    dbconnect.Open();
                    //search logs
                    dbSearchQuery = "SELECT * FROM " + dbLogTableName + " WHERE " + _whereClause + " ORDER BY ACTIONTIME DESC" + " LIMIT @myOffset, @myLimit";
                    using (SQLiteCommand command = new SQLiteCommand(dbSearchQuery, dbconnect))
                    {
                        command.Parameters.AddWithValue("@myOffset", maxEntriesToShow * (index - 1));
                        command.Parameters.AddWithValue("@myLimit", maxEntriesToShow);
                        using (SQLiteDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                TableRow row = new TableRow();
                                row.Attributes["class"] = "dojoxGrid-row";
                                // IDs count the rows already in the table, so with one kept row
                                // the first data row is traceLogRow_1.
                                row.ID = "traceLogRow_" + logTable.Rows.Count;
                                row.Height = Unit.Pixel(36);

                                TableCell cellMajor1 = new TableCell();
                                cellMajor1.CssClass = "dojoxGrid-cell";
                                // Stored text columns are HTML-encoded; the action text from
                                // StringTable and the formatted time are set without encoding.
                                cellMajor1.Text = HttpUtility.HtmlEncode(dataReader["username"].ToString());
                                row.Cells.Add(cellMajor1);

                                TableCell cellMajor2 = new TableCell();
                                cellMajor2.CssClass = "dojoxGrid-cell TraceLog_DeviceID";
                                cellMajor2.Text = HttpUtility.HtmlEncode(dataReader["deviceid"].ToString());
                                try {
                                    // A device absent from DeviceList throws KeyNotFoundException
                                    // here; the catch leaves the cell without a tooltip instead of
                                    // ending the page.
                                    cellMajor2.Attributes["title"] = DeviceList[dataReader["deviceid"].ToString()].DeviceInfoString;
                                }
                                catch(Exception ) {
                                }
                                row.Cells.Add(cellMajor2);

                                TableCell cellMajor3 = new TableCell();
                                cellMajor3.CssClass = "dojoxGrid-cell";
                                cellMajor3.Text = StringTable.GetString(dataReader["action"].ToString());
                                row.Cells.Add(cellMajor3);

                                TableCell cellMajor4 = new TableCell();
                                cellMajor4.CssClass = "dojoxGrid-cell";
                                cellMajor4.Text = HttpUtility.HtmlEncode(dataReader["repository"].ToString());
                                row.Cells.Add(cellMajor4);

                                TableCell cellMajor5 = new TableCell();
                                cellMajor5.CssClass = "dojoxGrid-cell";
                                cellMajor5.Text = HttpUtility.HtmlEncode(dataReader["formserver"].ToString());
                                row.Cells.Add(cellMajor5);

                                TableCell cellMajor6 = new TableCell();
                                cellMajor6.CssClass = "dojoxGrid-cell";
                                // UtcToLocalTime throws on an unparseable time, and the outer
                                // catch then leaves the table partly filled.
                                cellMajor6.Text = UtcToLocalTime(dataReader["actiontime"].ToString());
                                row.Cells.Add(cellMajor6);

                                row.Style["display"] = "table-row !important";
                                logTable.Rows.Add(row);
                            }
                        }
                    }
                    dbconnect.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        // Put search query for search from page
        public static void UpdateSearchQuery(string searchterm, string action, string repository, string formserver,string timetype,string timerange)
        {
            // Builds _whereClause from the page's filters: each non-blank filter adds one
            // condition ending in " and", and the last three characters are cut off at the end.
            StringBuilder searchQuery = new StringBuilder();
            // Single quotes are doubled for SQL string literals, and the term is matched as a
            // substring of five columns: a term of ab'c becomes '%ab''c%'.
            if (!string.IsNullOrWhiteSpace(searchterm))
                searchQuery.Append(String.Format(" (username like '%{0}%' or deviceid like '%{0}%' or action like '%{0}%' or repository like '%{0}%' or formserver like '%{0}%') and", searchterm.Replace("'", "''")));
            if (!String.IsNullOrWhiteSpace(action))
                searchQuery.Append(" action='" + action.Replace("'", "''") + "' and");
            if (!String.IsNullOrWhiteSpace(repository))
                searchQuery.Append(" repository='" + repository.Replace("'", "''") + "' and");
            if (!String.IsNullOrWhiteSpace(formserver))
                searchQuery.Append(" formserver='" + formserver.Replace("'", "''") + "' and");
            //Handle dateTime queries
            if (timetype == timeQueryList[0]) // anytime no time queries
            {
            }
            else if (timetype == timeQueryList[1]) //hour
            {
                // timetype is matched by position in timeQueryList: 0 any time, 1 past hour, 2
                // past day, 3 past week, 4 past month.
                searchQuery.Append(" actiontime>=datetime('now','-1 hour') and");
            }
            else if (timetype == timeQueryList[2]) //day
            {
                // datetime('now', modifier) returns UTC text in the same yyyy-MM-dd HH:mm:ss shape
                // as actiontime, so a plain string comparison orders by time.
                searchQuery.Append(" actiontime>=datetime('now','-1 day') and");
            }
            else if (timetype == timeQueryList[3]) //week
            {
                searchQuery.Append(" actiontime>=datetime('now','-7 day') and");
            }
            else if (timetype == timeQueryList[4]) //month
            {
                searchQuery.Append(" actiontime>=datetime('now','-1 month') and");
            }
            else { //custom Range
                // Any timetype that matches none of the first five entries, null included, lands
                // here. timerange must be non-null because Split runs outside the try; parts[0]
                // becomes the start and parts[1] the end.
                string[] parts = timerange.Split('-');
                string timeBegin = null;
                string timeEnd = null;
                try
                {
                    // LocalTimeToUtc returns its input unchanged when it can't parse it, so
                    // unparseable text still becomes a bound. If timerange has no '-', parts[1]
                    // throws, the catch leaves timeEnd null, and only the start is applied; an
                    // empty timerange adds no condition.
                    timeBegin = LocalTimeToUtc(parts[0]).Replace("'", "''");
                    timeEnd = LocalTimeToUtc(parts[1]).Replace("'", "''");
                }
                catch { }
                if (!string.IsNullOrWhiteSpace(timeBegin) && !string.IsNullOrWhiteSpace(timeEnd))
                {
                    // between includes both ends, while a single bound uses a strict comparison.
                    searchQuery.Append(" actiontime between '" + timeBegin + "' and '" + timeEnd + "' and");
                }
                else if (!string.IsNullOrWhiteSpace(timeBegin))
                {
                    searchQuery.Append(" actiontime > '" + timeBegin + "' and");
                }
                else if (!string.IsNullOrWhiteSpace(timeEnd))
                {
                    searchQuery.Append(" actiontime < '" + timeEnd + "' and");
                }
            }

            // With no filters the clause is the always-true 1=1, so the readers still have a
            // condition after WHERE.
            if (searchQuery.Length == 0)
            {
                _whereClause = "1=1";
                return;

            }
            // Removes the trailing "and" of the last condition: " action='X' and" becomes "
            // action='X' ".
            searchQuery.Remove(searchQuery.Length - 3, 3);
            _whereClause = searchQuery.ToString();
            return;

        }

        //Transfer local time to UTC time
        public static string LocalTimeToUtc(string localTime)
        {
            try
            {
                DateTime dt = DateTime.Parse(localTime);
                dt = DateTime.SpecifyKind(dt, DateTimeKind.Local).ToUniversalTime();
                return dt.ToString(@"yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception)
            {
            }
            return localTime;
        }

        /// <summary>
        /// Writes an upload entry only when OperationMode.Mode is OnPremises; in other modes
        /// nothing is stored. A token already present breaks the primary key, and that error is
        /// swallowed like any other.
        /// </summary>
        public static void AddUploadSqlite(WAMUploadManager.UploadFileEntryInfo fileinfo)
        {
            try
            {
                if (OperationMode.Mode == Mode.OnPremises)
                {
                    InitSqlite();
                    using (SQLiteConnection dbconnect = NewSqliteConnection())
                    {
                        dbconnect.Open();

                        using (SQLiteCommand command = new SQLiteCommand("INSERT INTO " + dbUploadTableName + "(token,sessionid,savePath,mimeType,extension,fileName,uploadToken,expireTime)"+
                                                                                    " values(@token,@sessionId,@savePath,@mimeType,@extension,@fileName,@cloudImportToken,@expireTime)", dbconnect))
                        {
                            command.Parameters.AddWithValue("@token", fileinfo.Token);
                            command.Parameters.AddWithValue("@sessionId", fileinfo.sessionId);
                            command.Parameters.AddWithValue("@savePath", fileinfo.savePath);
                            command.Parameters.AddWithValue("@mimeType", fileinfo.mimeType);
                            command.Parameters.AddWithValue("@extension", fileinfo.Extension);
                            command.Parameters.AddWithValue("@fileName", fileinfo.fileName);
                            command.Parameters.AddWithValue("@cloudImportToken", fileinfo.CloudImportToken);
                            command.Parameters.AddWithValue("@expireTime", fileinfo.expireTime.ToUniversalTime());
                            command.ExecuteNonQuery();
                        }
                        dbconnect.Close();
                    }
                }
            }
            catch
            {
                // Don't show the erro in temp file manager
            }

        }

        /// <summary>
        /// Deletes the cached upload entry with this token, only in OnPremises mode; an unknown
        /// token deletes nothing, and errors are swallowed.
        /// </summary>
        public static void RemoveUploadSqlite(string token)
        {
            try
            {
                if (OperationMode.Mode == Mode.OnPremises)
                {
                    InitSqlite();
                    using (SQLiteConnection dbconnect = NewSqliteConnection())
                    {
                        dbconnect.Open();
                        using (SQLiteCommand command = new SQLiteCommand("delete from " + dbUploadTableName + " where token=@token", dbconnect))
                        {
                            command.Parameters.AddWithValue("@token", token);
                            command.ExecuteNonQuery();
                        }
                        dbconnect.Close();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Reads every cached upload entry in OnPremises mode and returns an empty list in other
        /// modes. Unlike the add and remove methods, nothing here catches errors, so database or
        /// parse failures reach the caller.
        /// </summary>
        public static List<WAMUploadManager.UploadFileEntryInfo> GetUploadList() {
            var result = new List<WAMUploadManager.UploadFileEntryInfo>();
            if (OperationMode.Mode == Mode.OnPremises)
            {
                InitSqlite();
                using (SQLiteConnection dbconnect = NewSqliteConnection())
                {
                    dbconnect.Open();

                    using (SQLiteCommand command = new SQLiteCommand("select * from " + dbUploadTableName, dbconnect))
                    {
                        using (SQLiteDataReader dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                result.Add(new WAMUploadManager.UploadFileEntryInfo()
                                {
                                    Token = Token.Parse(dataReader["token"].ToString()),
                                    sessionId = dataReader["sessionid"].ToString(),
                                    savePath = dataReader["savePath"].ToString(),
                                    mimeType = dataReader["mimeType"].ToString(),
                                    Extension = dataReader["extension"].ToString(),
                                    fileName = dataReader["fileName"].ToString(),
                                    CloudImportToken = Token.TryParse(dataReader["uploadToken"].ToString())
                                });
                            }
                        }

                    }

                    dbconnect.Close();
                    return result;
                }
            }
            else {
                return result;
            }
        }

        /// <summary>
        /// Table and trigger names shared by every statement in this class.
        /// </summary>
        private static string dbCircularTriggerName = "CircularTrigger";
        private readonly static string dbLogTableName = "Logs";
        private readonly static string dbUploadTableName = "TempUpload";
        private static string dbDeviceTableName = "Devices";
        
        /// <summary>
        /// Same folder that NewSqliteConnection creates; all callers in the process work on this
        /// single file.
        /// </summary>
        private static string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obnevio\Mobile\TraceLog.sqlite");

        /// <summary>
        /// Starts as the StringTable keys themselves, which UpdateTimeQueryStrings replaces with
        /// translated texts. The order matters: UpdateSearchQuery maps positions 0 to 4 to fixed
        /// ranges and treats anything else as a custom range.
        /// </summary>
        private static string[] timeQueryList = { "DEVICES_SEARCH_TIME_ANYTIME",
                                                    "DEVICES_SEARCH_TIME_PASTHOUR",
                                                    "DEVICES_SEARCH_TIME_PASTDAY",
                                                    "DEVICES_SEARCH_TIME_PASTWEEK",
                                                    "DEVICES_SEARCH_TIME_PASTMONTH",
                                                    "DEVICES_SEARCH_TIME_CUSTOMRANGE"
                                                   };

        /// <summary>
        /// _dbLock guards only schema creation; entryLock guards writes to the slot counter.
        /// </summary>
        private static object _dbLock = new object();
        private static object entryLock = new object();
        /// <summary>
        /// Page size for the log views, 10 rows unless setEntryshownumber changes it.
        /// </summary>
        private static int maxEntriesToShow = 10;
        /// <summary>
        /// Number of log slots; ids cycle through 0 to maxEntriesToStore - 1.
        /// </summary>
        private static int maxEntriesToStore = 1000;

        /// <summary>
        /// Fills the four filter lists of the search page: the distinct repositories and form
        /// servers found in the log, the two action keys with translated text, and the time
        /// choices. Items are appended to what the lists already hold, and errors are not caught.
        /// </summary>
        public static void GetQueryList(HtmlSelect actionHs, HtmlSelect repoHs, HtmlSelect formHs, HtmlSelect timeHs)
        {
            InitSqlite();
            using (SQLiteConnection dbconnect = NewSqliteConnection())
            {
                dbconnect.Open();

                //repo list
                repoHs.Items.Add(new ListItem());
                // A blank first item is added before the distinct values, and whitespace-only
                // values are skipped.
                using (SQLiteCommand command = new SQLiteCommand("select distinct repository from " + dbLogTableName, dbconnect))
                {
                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            string t = dataReader["repository"].ToString();
                            if (!string.IsNullOrWhiteSpace(t))
                                repoHs.Items.Add(new ListItem(t));

                        }
                        // SelectedIndex -1 together with an empty Value clears any selection.
                        repoHs.SelectedIndex = -1;
                        repoHs.Value = "";

                    }
                }

                //form list
                formHs.Items.Add(new ListItem());
                using (SQLiteCommand command = new SQLiteCommand("select distinct formserver from " + dbLogTableName, dbconnect))
                {
                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {

                            string t = dataReader["formserver"].ToString();
                            if (!string.IsNullOrWhiteSpace(t))
                                formHs.Items.Add(new ListItem(t));
                        }
                        formHs.SelectedIndex = -1;
                        formHs.Value = "";
                    }
                }

                //action list
                actionHs.Items.Add(new ListItem());
                // The item value is the StringTable key, which is what the action column holds and
                // what UpdateSearchQuery compares against.
                actionHs.Items.Add(new ListItem(StringTable.GetString("DEVICES_LOG_ACTION_LOGIN"), "DEVICES_LOG_ACTION_LOGIN"));
                actionHs.Items.Add(new ListItem(StringTable.GetString("DEVICES_LOG_ACTION_LOGOUT"), "DEVICES_LOG_ACTION_LOGOUT"));
                actionHs.SelectedIndex = -1;
                actionHs.Value = "";

                //time search
                foreach (string t in timeQueryList)
                    timeHs.Items.Add(new ListItem(t));
                // The time list gets no blank item; its texts are compared with timeQueryList in
                // UpdateSearchQuery, so both must come from the same state of that array.
                timeHs.SelectedIndex = -1;
                timeHs.Value = "";
                
                dbconnect.Close();
            }
        }

        ////UtcTime to LocalTime (for dispplay)
        public static string UtcToLocalTime(string utcTime)
        {
            // Accepts only yyyy-MM-dd HH:mm:ss, the CURRENT_TIMESTAMP form, reads it as UTC and
            // formats it as local time in the current culture; any other text, empty included,
            // throws FormatException to the caller.
            DateTime dt = DateTime.ParseExact(utcTime, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            return dt.ToLocalTime().ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Distinct non-blank repository names from the log, without the blank first item that
        /// GetQueryList adds; errors reach the caller.
        /// </summary>
        public static List<string> GetRepoQueryList()
        {
            InitSqlite();
            using (SQLiteConnection dbconnect = NewSqliteConnection())
            {
                dbconnect.Open();

                List<string> returnlist = new List<string>();
                //repo list
                using (SQLiteCommand command = new SQLiteCommand("select distinct repository from " + dbLogTableName, dbconnect))
                {
                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {
                            string t = dataReader["repository"].ToString();
                            if (!string.IsNullOrWhiteSpace(t))
                                returnlist.Add(t);

                        }


                    }
                }
                dbconnect.Close();
                return returnlist;
            }
        }

        /// <summary>
        /// Same as GetRepoQueryList, for the formserver column.
        /// </summary>
        public static List<string> GetFormQueryList()
        {
            InitSqlite();
            using (SQLiteConnection dbconnect = NewSqliteConnection())
            {
                dbconnect.Open();

                List<string> returnlist = new List<string>();
                using (SQLiteCommand command = new SQLiteCommand("select distinct formserver from " + dbLogTableName, dbconnect))
                {
                    using (SQLiteDataReader dataReader = command.ExecuteReader())
                    {
                        while (dataReader.Read())
                        {

                            string t = dataReader["formserver"].ToString();
                            if (!string.IsNullOrWhiteSpace(t))
                                returnlist.Add(t);
                        }
                    }
                }
                dbconnect.Close();
                return returnlist;
            }
        }


        // Update device information to devices table
        public static void UpdateDeviceSqlite(string deviceid, string devicename, string devicetype, string osversion, string appversion)
        {
            // Inserts the device or updates its existing row, chosen by a lookup first. An update
            // refreshes lastlogintime and the descriptive columns but keeps createtime; a new row
            // gets both times set to the current UTC timestamp. Errors are swallowed.
            try
            {
                InitSqlite();
                using (SQLiteConnection dbconnect = NewSqliteConnection())
                {
                    dbconnect.Open();

                    // get if deviceid existed
                    string query = "select * from " + dbDeviceTableName + " where deviceid=@deviceid";
                    using (SQLiteCommand command = new SQLiteCommand(query, dbconnect))
                    {
                        command.Parameters.AddWithValue("@deviceid", deviceid);
                        using (SQLiteDataReader dataReader = command.ExecuteReader())
                        {
                            // Only whether a row exists matters; the reader is disposed before the
                            // chosen statement runs on this same connection.
                            if (dataReader.Read())
                            {
                                query = "update " + dbDeviceTableName + " set lastlogintime=CURRENT_TIMESTAMP,devicename=@devicename,devicetype=@devicetype,osversion=@osversion,appversion=@appversion where deviceid=@deviceid";
                            }
                            else
                            {
                                query = "insert into " + dbDeviceTableName + " (deviceid,devicename,devicetype,osversion,appversion,createtime,lastlogintime)" +
                                " values(@deviceid,@devicename,@devicetype,@osversion,@appversion,CURRENT_TIMESTAMP,CURRENT_TIMESTAMP)";
                            }
                        }
                    }

                    //update 
                    using (SQLiteCommand command = new SQLiteCommand(query, dbconnect))
                    {
                        // Both statements use the same five parameters, so one set of bindings
                        // serves either query.
                        command.Parameters.AddWithValue("@deviceid", deviceid);
                        command.Parameters.AddWithValue("@devicename", devicename);
                        command.Parameters.AddWithValue("@devicetype", devicetype);
                        command.Parameters.AddWithValue("@osversion", osversion);
                        command.Parameters.AddWithValue("@appversion", appversion);
                        command.ExecuteNonQuery();
                    }
                    dbconnect.Close();
                }
            }
            catch
            {

            }
        }


    }
}
