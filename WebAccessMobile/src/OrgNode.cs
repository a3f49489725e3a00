/*
 * Holds one tree node by name, with its own, parent and child IDs.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace Obnevio.WebAccessMobile
{
    public class OrgNode
    {
        public String Name;
        public int ParentID;
        public int ID;
        /// <summary>
        /// Starts as an empty list, so callers can add IDs without a null check.
        /// </summary>
        public List<int> child = new List<int>();
    }
}
