/*
 * Static helpers that sit between web pages and the repository API. They resolve entries by id or
 * path and follow shortcuts. They walk backslash folder paths, creating missing folders on the
 * way. They keep per-user recent-item lists in user settings, choose icon image paths and icon
 * class names for entries, and release locks. Icon lookups read either caller-supplied listing
 * strings or a single-entry listing fetched through the repository's cache. Recent-item methods
 * read and write numbered settings keys up to NUM_RECENT_ITEMS and use the settings object's
 * WaitToUpdate and Update to batch writes.
 */
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Common;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig.Util;
using Obnevio.WebAccessMobileResources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Obnevio.WebAccessMobileCommon
{
    /// <summary>
    /// Every member is static; the only shared state is NUM_RECENT_ITEMS.
    /// </summary>
    public class WAMEntryHelper
    {
        /// <summary>
        /// Number of recent-item slots, keyed 1 through 11 after the key prefix. It is a mutable
        /// static, so changing it changes how many slots every recent-item method reads and writes.
        /// </summary>
        public static int NUM_RECENT_ITEMS = 11;

        /// <summary>
        /// Looks up the entry as GetEntryHandle does and, when it is a shortcut, returns the
        /// shortcut's target instead; a null lookup stays null.
        /// </summary>
        public static EntryInfo GetEntryHandleNS(string srcLoc, LFDocHandleType ht, Session session)
        {
            EntryInfo retInfo = GetEntryHandle(srcLoc, ht, session);
            if (retInfo != null)
            {
                retInfo = (retInfo.EntryType == EntryType.Shortcut) ? Entry.GetShortcutTarget(retInfo.Id, session) : retInfo;
            }
            return retInfo;
        }

        public static EntryInfo GetEntryHandle(string srcLoc, LFDocHandleType ht, Session session)
        {
            EntryInfo entryInfo = null;
            // BY_ID parses the location with Convert.ToInt32, so a non-numeric string throws;
            // every other handle type is treated as a path.
            if (ht == LFDocHandleType.BY_ID)
            {
                entryInfo = Entry.GetEntryInfo(Convert.ToInt32(srcLoc), session);
            }
            else
            {
                entryInfo = Entry.GetEntryInfo(srcLoc, session);
            }
            return entryInfo;
        }

        /// <summary>
        /// Returns the folder for a location: documents and shortcuts map to their parent, folders
        /// to themselves. Handle types other than BY_NAME and BY_ID give null.
        /// </summary>
        public static FolderInfo GetFolderHandle(string tgtLoc, LFDocHandleType ht, Session session)
        {
            if (ht == LFDocHandleType.BY_NAME)
            {
                // Any failure in the path branch, including a missing entry, falls back to
                // GetLFFolderEntry, which builds the folder chain and so can create folders.
                try
                {
                    EntryInfo entryInfo = Entry.GetEntryInfo(tgtLoc, session);
                    if (entryInfo.EntryType == EntryType.Document || entryInfo.EntryType == EntryType.Shortcut)
                    {
                        return entryInfo.GetParentFolder();
                    }
                    // This cast is inside the try, so an entry that is not a FolderInfo also lands
                    // in the fallback.
                    return (FolderInfo)entryInfo;
                }
                catch
                {
                    return GetLFFolderEntry(session, tgtLoc);
                }
            }
            else
            {
                if (ht == LFDocHandleType.BY_ID)
                {
                    // Unlike the path branch, the id branch has no fallback, so lookup and cast
                    // errors reach the caller.
                    EntryInfo targetEntry = Entry.GetEntryInfo(Convert.ToInt32(tgtLoc), session);
                    if (targetEntry.EntryType == EntryType.Document || targetEntry.EntryType == EntryType.Shortcut)
                    {
                        return targetEntry.GetParentFolder();
                    }
                    return (FolderInfo)targetEntry;
                }
                return null;
            }
        }

        /// <summary>
        /// Follows one level of shortcut by looking up the target id in the entry's own session;
        /// other entries come back unchanged.
        /// </summary>
        public static EntryInfo GetRealEntry(EntryInfo entry)
        {
            ShortcutInfo shortcutInfo = entry as ShortcutInfo;
            if (shortcutInfo != null)
            {
                return Entry.GetEntryInfo(shortcutInfo.TargetId, entry.Session);
            }
            return entry;
        }

        /// <summary>
        /// Walks a backslash path from the root, opening each child folder and creating it when the
        /// lookup throws or yields null, then returns the last folder. Example: \A\B\ trims to A\B
        /// and visits A then B; an empty or all-backslash path returns the root.
        /// </summary>
        public static FolderInfo GetLFFolderEntry(Session sess, string fullPath)
        {
            fullPath = fullPath.Trim('\\');
            if (string.IsNullOrEmpty(fullPath))
            {
                return Folder.GetRootFolder(sess);
            }
            string[] pathParts = fullPath.Split('\\');
            FolderInfo folderInfo = Folder.GetRootFolder(sess);
            FolderInfo childFolder = null;
            foreach (string name in pathParts)
            {
                try
                {
                    // Each step looks up the child by the parent's full path joined with the name.
                    childFolder = Folder.GetFolderInfo(folderInfo.Path + "\\" + name, sess);
                }
                catch
                {
                    childFolder = null;
                }
                if (childFolder == null)
                {
                    // The result of Folder.Create is reopened through GetFolderInfo and unlocked
                    // if it comes back locked, so the walk leaves no lock on new folders.
                    childFolder = Folder.GetFolderInfo(Folder.Create(folderInfo, name, EntryNameOption.None, sess), sess);
                    if (childFolder.IsLocked)
                    {
                        childFolder.Unlock();
                    }
                }
                // Each parent is disposed once its child is in hand, so only the returned folder
                // stays live and the caller owns it.
                folderInfo.Dispose();
                folderInfo = childFolder;
                childFolder = null;
            }
            return folderInfo;
        }

        /// <summary>
        /// Overload that uses the repository's session.
        /// </summary>
        public static FolderInfo GetFolderInfo(WAMRepository repo, string fullPath)
        {
            return GetFolderInfo(repo.Session, fullPath);
        }

        /// <summary>
        /// Same walk-and-create steps as GetLFFolderEntry, but the root is opened by the path \ and
        /// children are looked up by parent object and name.
        /// </summary>
        public static FolderInfo GetFolderInfo(Session session, string fullPath)
        {
            fullPath = fullPath.Trim('\\');
            if (string.IsNullOrEmpty(fullPath))
            {
                return Folder.GetFolderInfo("\\", session);
            }
            string[] pathParts = fullPath.Split('\\');
            FolderInfo folderInfo = Folder.GetFolderInfo("\\", session);
            FolderInfo childFolder = null;
            foreach (string name in pathParts)
            {
                try
                {
                    childFolder = Folder.GetFolderInfo(folderInfo, name, session);
                }
                catch
                {
                    childFolder = null;
                }
                if (childFolder == null)
                {
                    childFolder = Folder.GetFolderInfo(Folder.Create(folderInfo, name, EntryNameOption.None, session), session);
                    if (childFolder.IsLocked)
                    {
                        childFolder.Unlock();
                    }
                }
                folderInfo.Dispose();
                folderInfo = childFolder;
                childFolder = null;
            }
            return folderInfo;
        }

        /// <summary>
        /// Puts a path at the top of a user's recent folders or documents; a read-only session
        /// changes nothing. Writes are buffered with WaitToUpdate and saved only when commit is
        /// true, otherwise the caller must call Update later.
        /// </summary>
        public static void RecordRecentEntry(WAMRepository repo, WAMUserSettings userSettingsObj, string path, bool isFolder, bool commit)
        {
            if (!repo.Session.IsReadOnly)
            {
                if (isFolder)
                {
                    userSettingsObj.WaitToUpdate = true;
                    // The latest folder is stored on every folder visit, before the length and
                    // duplicate checks.
                    userSettingsObj["[RECENTITEMS]LatestFolder"] = path;
                    // Paths of length 0 or 1, such as the root \, are kept as the latest folder
                    // but never enter the recent list.
                    if (path.Length <= 1)
                    {
                        if (commit)
                        {
                            userSettingsObj.WaitToUpdate = false;
                            userSettingsObj.Update();
                        }
                        return;
                    }
                }
                else if (path.Length <= 1)
                {
                    return;
                }
                string recentKeyPrefix = isFolder ? "[RECENTITEMS]RecentFolder" : "[RECENTITEMS]RecentDocument";
                // The path is normalized before comparing so it matches values stored by earlier
                // calls.
                path = EntryPath.Normalize(path);
                List<string> list = new List<string>();
                list.Add(path);
                // Builds the new list: the new path first, then stored entries in slot order until
                // an empty slot or one equal to the new path.
                for (int i = 1; i <= NUM_RECENT_ITEMS; i++)
                {
                    string storedPath = userSettingsObj[recentKeyPrefix + i];
                    // If the new path already holds slot 1, the stored list is left as it is.
                    if (i == 1 && storedPath == path)
                    {
                        return;
                    }
                    // Stopping at a slot equal to the new path keeps it from appearing twice;
                    // stored entries after that slot are not carried into the new list.
                    if (string.IsNullOrEmpty(storedPath) || !(storedPath != path))
                    {
                        break;
                    }
                    list.Add(storedPath);
                }
                userSettingsObj.WaitToUpdate = true;
                // The list can reach 12 items but only the first 11 are written, so the oldest
                // drops off. Example: slots holding B and C plus new A write A, B, C into slots 1
                // to 3.
                for (int j = 0; j < list.Count && j < NUM_RECENT_ITEMS; j++)
                {
                    userSettingsObj[recentKeyPrefix + (j + 1)] = list[j];
                }
                if (commit)
                {
                    userSettingsObj.WaitToUpdate = false;
                    userSettingsObj.Update();
                }
            }
        }

        /// <summary>
        /// Rewrites the first recent-item slot whose path matches oldPath, ignoring case, and saves
        /// settings at once; returns false when no slot matched.
        /// </summary>
        public static bool UpdateRecentEntryPath(WAMRepository repo, string oldPath, string newPath, EntryType eType)
        {
            // Entry types that compare as non-negative use the folder keys, the rest the document
            // keys.
            string recentKeyPrefix = (eType >= 0) ? "[RECENTITEMS]RecentFolder" : "[RECENTITEMS]RecentDocument";
            oldPath = EntryPath.Normalize(oldPath);
            newPath = EntryPath.Normalize(newPath);
            // Settings are fetched with expiry checking turned on.
            WAMUserSettings userSettings = repo.SettingsCache.GetUserSettings(repo, true);
            for (int i = 1; i <= NUM_RECENT_ITEMS; i++)
            {
                string storedPath = userSettings[recentKeyPrefix + i];
                if (!string.IsNullOrEmpty(storedPath) && storedPath.ToLower() == oldPath.ToLower())
                {
                    userSettings[recentKeyPrefix + i] = newPath;
                    userSettings.Update();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses an icon image and overlays for a listing row whose values arrive as strings.
        /// Image precedence: an extension icon unless disabled, then the rbItem choice by entry
        /// type, then flag bits 0x40, 0x80 and 0x100 in that order, then the document icon.
        /// </summary>
        public static IconParams GetIconFromListingParams(HttpServerUtility Server, string strFlags, string ext, string strVolId, string strTempId, string strType, bool rbItem, bool disableEdocIcons, bool colorByVol, string Owner, string Self, string Writelocked, string shortcut, string strEntryColor, string dispDate, string isDisp)
        {
            // Unparsable flags or type become 0; the color stays -1 only when its string is empty,
            // since a failed TryParse also writes 0.
            int.TryParse(strFlags, out int flags);
            int value = -1;
            if (!string.IsNullOrEmpty(strEntryColor))
            {
                int.TryParse(strEntryColor, out value);
            }
            int.TryParse(strType, out int entryType);
            bool iconChosen = false;
            IconParams iconParams = new IconParams();
            if (!disableEdocIcons && !string.IsNullOrEmpty(ext))
            {
                iconChosen = true;
                iconParams.Src = "edocs/" + ext + ".gif";
                iconParams.Tooltip = StringTable.GetString("ELECTRONIC_FILE_PROMPT") + " " + ext;
                // Falls back to noimage.gif when the extension's icon file is not on disk; with no
                // Server the path is used unchecked.
                if (Server != null && !File.Exists(Server.MapPath("~/Assets/images/icons/" + iconParams.Src)))
                {
                    iconParams.Src = "edocs/noimage.gif";
                }
            }
            else if (rbItem)
            {
                iconChosen = true;
                // Entry type 0 selects the folder icon and 1 the record series icon; any other
                // value gets the document icon.
                if (entryType == 0)
                {
                    iconParams.Src = "Folder.gif";
                    iconParams.Tooltip = StringTable.GetString("FOLDER");
                }
                else if (entryType == 1)
                {
                    iconParams.Src = "RecordSeries.gif";
                    iconParams.Tooltip = StringTable.GetString("RECORD_SERIES");
                }
                else
                {
                    iconParams.Src = "batch-icon.gif";
                    iconParams.Tooltip = StringTable.GetString("DOCUMENT");
                }
            }
            else if ((flags & 0x40) > 0)
            {
                iconParams.Src = "RecordFolder.gif";
                iconParams.Tooltip = StringTable.GetString("RECORD_FOLDER");
            }
            else if ((flags & 0x80) > 0)
            {
                iconParams.Src = "RecordSeries.gif";
                iconParams.Tooltip = StringTable.GetString("RECORD_SERIES");
            }
            else if ((flags & 0x100) > 0)
            {
                iconParams.Src = "Folder.gif";
                iconParams.Tooltip = StringTable.GetString("FOLDER");
            }
            else
            {
                iconParams.Src = "batch-icon.gif";
                iconParams.Tooltip = StringTable.GetString("DOCUMENT");
            }
            // Color tinting applies only to flag-chosen icons. The integer packs red in the low
            // byte, then green, then blue: 0x336699 gives red 153, green 102, blue 51.
            if (!iconChosen && value != -1)
            {
                int red = value & 0xFF;
                int green = (value & 0xFF00) >> 8;
                int blue = (value & 0xFF0000) >> 16;
                int indexFromColor = WAMTemplateColorUtil.Instance.GetIndexFromColor(red, green, blue);
                // An index of 0 or less leaves the icon untinted.
                if (indexFromColor > 0)
                {
                    iconParams.Src = string.Format("color/{0}/", indexFromColor) + iconParams.Src;
                }
            }
            // Disposed status wins over lock and checkout overlays: record folders count as
            // disposed when dispDate is non-empty, other entries when isDisp reads as true.
            bool isRecordFolder = (flags & 0x40) > 0;
            if ((isRecordFolder && !string.IsNullOrEmpty(dispDate)) || (!isRecordFolder && StringUtil.GetBooleanValue(isDisp, defaultValue: false)))
            {
                iconParams.RightOverlay = "~/Assets/images/icons/overlays/finalDisp16.gif";
                iconParams.RightOverlayTooltip = StringTable.GetString("DISPOSED");
            }
            else if ((Owner != null && Owner != "") || (Writelocked != null && Writelocked != ""))
            {
                // A write lock wins over a checkout owner for the right overlay.
                if (Writelocked != null && Writelocked != "")
                {
                    iconParams.RightOverlay = "~/Assets/images/icons/overlays/Locked.gif";
                    iconParams.RightOverlayTooltip = StringTable.GetString("LOCKED_BY") + " " + Writelocked;
                }
                else
                {
                    // The self icon is chosen by exact string comparison of Owner with Self.
                    if (Owner == Self)
                    {
                        iconParams.RightOverlay = "~/Assets/images/icons/overlays/CheckedOutSelf.gif";
                    }
                    else
                    {
                        iconParams.RightOverlay = "~/Assets/images/icons/overlays/CheckedOutOther.gif";
                    }
                    iconParams.RightOverlayTooltip = StringTable.GetString("CHECKED_OUT_BY_TOOLTIP") + " " + Owner;
                }
            }
            // The shortcut overlay sits on the left and is added whatever the right overlay is.
            if (shortcut != null && shortcut != "")
            {
                iconParams.LeftOverlay = "~/Assets/images/icons/overlays/Shortcut.gif";
                iconParams.LeftOverlayTooltip = StringTable.GetString("SHORTCUT");
            }
            return iconParams;
        }

        /// <summary>
        /// These overloads fill in small size, unenforced lookup, useLFIcon false where not given
        /// and no preloaded listing, all ending in the seven-argument version.
        /// </summary>
        public static string GetIconPathFromEntry(WAMRepository repo, int entryid, bool useLFIcon, HttpServerUtility Server)
        {
            return GetIconPathFromEntry(repo, entryid, Server, large: false, enforced: false, useLFIcon);
        }

        public static string GetIconPathFromEntry(WAMRepository repo, int entryid, HttpServerUtility Server, bool large)
        {
            return GetIconPathFromEntry(repo, entryid, Server, large, enforced: false, useLFIcon: false);
        }

        public static string GetIconPathFromEntry(WAMRepository repo, int entryid, HttpServerUtility Server)
        {
            return GetIconPathFromEntry(repo, entryid, Server, large: false, enforced: false, useLFIcon: false);
        }

        public static string GetIconPathFromEntry(WAMRepository repo, int entryid, HttpServerUtility Server, bool large, bool enforced)
        {
            return GetIconPathFromEntry(repo, entryid, Server, large, enforced, useLFIcon: false);
        }

        public static string GetIconPathFromEntry(WAMRepository repo, int entryid, HttpServerUtility Server, bool large, bool enforced, bool useLFIcon)
        {
            return GetIconPathFromEntry(repo, entryid, Server, large, enforced, useLFIcon, null);
        }

        /// <summary>
        /// Builds an icon path for an entry id. Id 1 gets the repository icon with no lookup;
        /// otherwise four columns are read from row 1 of the given listing or of one fetched
        /// through the cache.
        /// </summary>
        public static string GetIconPathFromEntry(WAMRepository repo, int entryid, HttpServerUtility Server, bool large, bool enforced, bool useLFIcon, SingleEntryListing listing)
        {
            string pathPrefix = large ? "Assets/images/icons/thumbnails/" : "Assets/images/icons/";
            WAMUserSettings userSettingsObj = repo.SettingsCache.GetUserSettings(repo, checkExpired: true);
            if (entryid == 1)
            {
                return pathPrefix + "repository.gif";
            }
            // get the entry info
            if (listing == null)
            {
                EntryListingSettings elSettings = new EntryListingSettings();
                elSettings.AddColumn(SystemColumn.Flags);

                elSettings.AddColumn(SystemColumn.FileType);
                elSettings.AddColumn(SystemColumn.TemplateColor);

                elSettings.AddColumn(SystemColumn.TemplateId);

                listing = repo.SingleEntryListingCache.RetrieveGenericEntryListing(repo.Session, entryid, elSettings, enforced);
            }

            // Flags is unboxed directly, so it must be present; a missing template id stays 0,
            // which turns off template-id tinting later.
            int flags = (int)listing.GetDatum(1, SystemColumn.Flags);
            string ext = listing.GetDatumAsString(1, SystemColumn.FileType);
            object templateColorObj = listing.GetDatum(1, SystemColumn.TemplateColor);
            object templateIdObj = listing.GetDatum(1, SystemColumn.TemplateId);
            int templateId = 0;
            if (templateIdObj != null)
            {
                templateId = (int)templateIdObj;
            }

            return GetIconPathForEntry(repo, flags, ext, templateColorObj, templateId, Server, large, useLFIcon);
        }

        /// <summary>
        /// Builds the relative icon path. An extension icon is used unless the user prefers
        /// document icons for electronic files, the extension is empty, or useLFIcon is set;
        /// otherwise flag bits pick the icon in the same order as GetIconFromListingParams, with
        /// 32-pixel names when large.
        /// </summary>
        public static string GetIconPathForEntry(WAMRepository repo, int flags, string ext, object templateColorObj, int templateId, HttpServerUtility Server, bool large, bool useLFIcon)
        {
            string iconFolder = large ? "Assets/images/icons/thumbnails/" : "Assets/images/icons/";
            WAMUserSettings userSettings = repo.SettingsCache.GetUserSettings(repo, checkExpired: true);
            bool useExtensionIcon = false;
            string iconFile = string.Empty;
            if (!userSettings.UseDocIconsForEdocs && !string.IsNullOrEmpty(ext) && !useLFIcon)
            {
                useExtensionIcon = true;
                iconFile = "edocs/" + ext;
                // Small extension icons are PNG and large ones GIF; the missing-file fallback is
                // noimage.gif for both sizes.
                iconFile += large ? ".gif" : ".png";
                if (Server != null && !File.Exists(Server.MapPath("~/" + iconFolder + iconFile)))
                {
                    iconFile = "edocs/noimage.gif";
                }
            }
            else if ((flags & 0x40) > 0)
            {
                iconFile = (large ? "RecordFolder32.gif" : "RecordFolder.gif");
            }
            else if ((flags & 0x80) > 0)
            {
                iconFile = (large ? "RecordSeries32.gif" : "RecordSeries.gif");
            }
            else if ((flags & 0x100) > 0)
            {
                iconFile = (large ? "folder32.gif" : "Folder.gif");
            }
            else
            {
                iconFile = (large ? "batch-icon32.gif" : "batch-icon.gif");
            }
            if (!useExtensionIcon)
            {
                // Extension icons are never tinted. A template color, as an LfColor or a packed
                // integer with red in the low byte, takes priority over the template id, and its
                // index is applied even when it is 0.
                if (templateColorObj != null)
                {
                    int red = 0;
                    int green = 0;
                    int blue = 0;
                    if (templateColorObj is LfColor)
                    {
                        red = ((LfColor)templateColorObj).R;
                        green = ((LfColor)templateColorObj).G;
                        blue = ((LfColor)templateColorObj).B;
                    }
                    else
                    {
                        red = ((int)templateColorObj & 0xFF);
                        green = ((int)templateColorObj & 0xFF00) >> 8;
                        blue = (((int)templateColorObj & 0xFF0000) >> 16);
                    }
                    int indexFromColor = WAMTemplateColorUtil.Instance.GetIndexFromColor(red, green, blue);
                    iconFile = string.Format("color/{0}/", indexFromColor) + iconFile;
                }
                else if (templateId > 0)
                {
                    // Without a color, the template id cycles through seven fixed color indexes:
                    // id 1 gives slot 0 and index 11, id 3 gives slot 2 and index 5, and id 8
                    // wraps back to slot 0.
                    int colorSlot = (templateId - 1) % 7;
                    int[] templateColorIndexes = new int[7]
                    {
                        11,
                        1,
                        5,
                        9,
                        6,
                        10,
                        4
                    };
                    int colorIndex = templateColorIndexes[colorSlot];
                    iconFile = string.Format("color/{0}/", colorIndex) + iconFile;
                }
            }
            // Large tinted icons are taken from the base icons folder. Example: large, flag 0x100
            // and index 4 give Assets/images/icons/color/4/folder32.gif.
            if (large && iconFile.IndexOf("color/") == 0)
            {
                iconFolder = "Assets/images/icons/";
            }
            return iconFolder + iconFile;
        }

        /// <summary>
        /// Returns an icon class name for an entry read from an unenforced single-entry listing.
        /// Size "16" adds the -16 suffix, any other size adds none, and a null size throws.
        /// </summary>
        public static string GetIconClassFromEntry(WAMRepository repo, int entryid, string size)
        {
            EntryListingSettings elSettings = new EntryListingSettings();
            elSettings.AddColumn(SystemColumn.Flags);

            elSettings.AddColumn(SystemColumn.FileType);
            SingleEntryListing listing = repo.SingleEntryListingCache.RetrieveGenericEntryListing(repo.Session, entryid, elSettings, false);
            
            int flags = (int)listing.GetDatum(1, SystemColumn.Flags);
            string ext = listing.GetDatumAsString(1, SystemColumn.FileType);

            string extension = "";
            if (size.Equals("16"))
            {
                extension = "-16";
            }
               
            // Any file extension takes precedence over the flag bits; GetIconClassForDocExtension
            // adds the size suffix itself.
            if (!string.IsNullOrEmpty(ext))
            {
                return GetIconClassForDocExtension(ext, size);
            }
            
            if ((flags & 0x40) > 0)
            {
                return "recordfolder" + extension;
            }
            else if ((flags & 0x80) > 0)
            {
                return "recordseries" + extension;
            }
            else if ((flags & 0x100) > 0)
            {
                return "folder" + extension;
            }
            else
            {
                return "document" + extension;
            }
        }

        /// <summary>
        /// Maps an extension without its dot to a class family. Matching is case-sensitive, so
        /// "PDF" falls to edoc-generic while "pdf" with size "16" gives edoc-pdf-16.
        /// </summary>
        public static string GetIconClassForDocExtension(string ext, string size)
        {
            string extension = "";
            if (size.Equals("16"))
            {
                extension = "-16";
            }
            if (string.IsNullOrEmpty(ext))
			{
                return "document" + extension;
            }
			switch (ext)
			{
				case "ascx":
				case "aspx":
				case "cs":
				case "css":
				case "dll":
				case "htm":
				case "html":
				case "js":
				case "vbs":
					return "edoc-code" + extension;
				case "avi":
				case "mov":
				case "mpeg":
				case "rm":
				case "wmv":
				case "mp4":
				case "webm":
				case "ogv":
				case "ogg":
					return "edoc-movie" + extension;
				case "bmp":
				case "gif":
				case "jpeg":
				case "jpg":
				case "png":
				case "tif":
				case "tiff":
					return "edoc-drawing" + extension;
				case "config":
					return "edoc-config" + extension;
				case "doc":
				case "docx":
				case "dot":
					return "edoc-wordprocessing" + extension;
				case "exe":
					return "edoc-exe" + extension;
				case "mdb":
					return "edoc-database" + extension;
				case "pdf":
					return "edoc-pdf" + extension;
				case "ppt":
				case "pptx":
					return "edoc-presentation" + extension;
				case "qfx":
					return "edoc-qfx" + extension;
				case "reg":
					return "edoc-registry" + extension;
				case "rtf":
				case "txt":
					return "edoc-text" + extension;
				case "wav":
				case "mp3":
				case "opus":
				case "oga":
					return "edoc-audio" + extension;
				case "wfx":
					return "edoc-wfx" + extension;
				case "csv":
				case "xls":
				case "xlsm":
				case "xlsx":
					return "edoc-spreadsheet" + extension;
				case "zip":
					return "edoc-zip" + extension;
				case "msg":
					return "email" + extension;
				default:
					return "edoc-generic" + extension;
            }
        }

        /// <summary>
        /// Releases the entry's lock without undoing any checkout.
        /// </summary>
        public static void UnlockEntryHelper(EntryInfo entry)
        {
            UnlockEntryHelper(entry, undoCheckout: false);
        }

        /// <summary>
        /// Null entries and shortcuts are ignored. Entry types with non-negative values are
        /// unlocked with errors swallowed; the rest are treated as documents.
        /// </summary>
        public static void UnlockEntryHelper(EntryInfo entry, bool undoCheckout)
        {
            if (entry != null && entry.EntryType != EntryType.Shortcut)
            {
                if ((int)entry.EntryType >= 0)
                {
                    try
                    {
                        entry.Unlock();
                    }
                    catch
                    {
                    }
                    return;
                }
                // The cast relies on every negative entry type being a DocumentInfo.
                DocumentInfo docInfo = (DocumentInfo)entry;
                // A checkout is undone only for version-controlled documents that are checked out,
                // and only when undoCheckout is requested.
                bool isCheckedOut = docInfo.IsUnderVersionControl && docInfo.IsCheckedOut;
                // An unlocked document may still have a checkout to undo.
                if (!docInfo.IsLocked)
                {
                    if (isCheckedOut && undoCheckout)
                    {
                        docInfo.UndoCheckOut();
                    }
                }
                else if (!docInfo.IsPersistentlyLocked)
                {
                    // A persistent lock is left in place with no checkout undone; otherwise the
                    // checkout is undone before unlocking, and unlock errors are swallowed while
                    // UndoCheckOut errors are not.
                    if (isCheckedOut && undoCheckout)
                    {
                        docInfo.UndoCheckOut();
                    }
                    try
                    {
                        docInfo.Unlock();
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
