/*
 * Field-only carriers describing changes to an item's fields, links, tags and versions; none has
 * methods or checks, so which members matter in a given case is settled by the code that fills and
 * reads them.
 */
using System.Collections.Generic;

namespace Obnevio.WebAccessMobileCommon
{
    public class FieldChangeInfo
    {
        public int fieldId;
        public string value;
        public bool remove;
        public int fieldIndex;
        public bool removeAll;
        public int rowNumber;
    }

    public class LinkChangeInfo
    {
        public int linkId;
        public int linkTypeID;
        public LinkChangeType type;
        public bool isSource;
        public string description;

        // Update only
        public int sourceId;
        public int targetId;
        public Dictionary<string, string> toSet;
        public List<string> toRemove;
    }

    public class TagChangeInfo
    {
        public int tagId;
        public bool remove;
        public string notes; // Tag notes. only support "get/update"
        public bool appliedToAll; //for update
        public bool create; //update only
        public string createName; //Update only
        public string createDescription; // Update only
        public bool conflicted; //update only
    }

    public class VersionChangeInfo
    {
        public int versionNum;
        public VersionUpdateType type;
        /// <summary>
        /// comment and label start as empty text rather than null, so readers get a string even
        /// when neither is set.
        /// </summary>
        public string comment = "";
        public string label = "";
    }
}
