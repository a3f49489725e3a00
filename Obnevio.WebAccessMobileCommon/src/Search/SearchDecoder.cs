/*
 * Builds a WAMSearch from a JSON description of a search. GetJsonObject deserializes the text into
 * a dictionary and copies the repository name, search name, recycle-bin flag, basic search options
 * and attribute list into a WAMSearchDefinition. GetSearchObjectFromJson then passes the
 * repository name and the finished definition to WAMSavedSearches to produce the query string. The
 * query is filled in only after decoding is complete, and canStream is not set here.
 */
using System;
using System.Collections.Generic;

using Obnevio.WebAccessMobileCommon.Util;
using System.Web.Script.Serialization;

namespace Obnevio.WebAccessMobileCommon.Search
{
    /// <summary>
    /// Search decoder here is a class that can decode both json string as search object.
    /// </summary>
    public class SearchDecoder
    {
        /// <summary>
        /// Wrapper object for WebAccessMobileSearch and repoName
        /// </summary>
        public class WAMSearch
        {
            /// <summary>
            /// Search definition object
            /// </summary>
            public WAMSearchDefinition def;

            /// <summary>
            /// Repository the search is based on
            /// </summary>
            public string repoName;

            /// <summary>
            /// the recyclebin status of the search
            /// </summary>
            public bool recyclebin;

            /// <summary>
            /// do the search using WebAccessMobileSearch API.
            /// </summary>
            public bool canStream;

            /// <summary>
            /// the query string
            /// </summary>
            public string query;
        }

        /// <summary>
        /// Get the search object from the given json string
        /// </summary>
        /// <param name="jsonstring">the json string</param>
        /// <returns>The frame WAMsearch object</returns>
        public static WAMSearch GetSearchObjectFromJson(WebAccessMobileSession mobilesession, string jsonstring)
        {
            WAMSearch search=GetJsonObject(jsonstring);
            // The query is derived after decoding because it depends on both repoName and the
            // finished definition.
            search.query = WAMSavedSearches.GetQueryStringFromSearch(mobilesession, search.repoName, search.def);
            return search;
        }

        /// <summary>
        /// Deserialize a Search from Json String.
        /// </summary>
        /// <param name="jsonstring">Search Json string.</param>
        /// <returns></returns>
        private static WAMSearch GetJsonObject(string jsonstring)
        {
            JavaScriptSerializer json_serializer = new JavaScriptSerializer();
            // The JSON must be an object. The serializer returns a Dictionary<string, object> for
            // objects and object[] for arrays, so any other top-level shape makes the cast yield
            // null, and the next line throws.
            Dictionary<string, object> deserializedlist = json_serializer.DeserializeObject(jsonstring) as Dictionary<string, object>;

            WAMSearch search = new WAMSearch();
            // Repository is the one required key. If it is missing, the indexer throws
            // KeyNotFoundException.
            search.repoName = deserializedlist["Repository"].ToString();
            WAMSearchDefinition def = new WAMSearchDefinition();

            string tmp;
            CollectionUtil.TryGetValue(deserializedlist, "Search", out tmp);
            // If no name was found, the name becomes an empty string rather than null.
            def.Name = tmp != null ? tmp : "";

            string bool_str;
            CollectionUtil.TryGetValue(deserializedlist, "RecycleBin", out bool_str);
            // Only a missing value or the exact text "False" gives false. Any other text, such as
            // "false" in lower case, counts as true.
            search.recyclebin = (bool_str == null || bool_str == "False") ? false : true;

            Dictionary<string, object> basic;
            CollectionUtil.TryGetValue(deserializedlist, "BasicSearch", out basic);
            // Without a BasicSearch object, the basic search properties keep whatever values the
            // WAMSearchDefinition constructor gave them.
            if (basic != null)
            {
                object value=null;
                // The same variable is reused for each key. TryGetValue sets it to null when a key
                // is absent, so each missing key falls back on its own default. For example, a
                // missing SearchText becomes "0" and a missing BasicString becomes "".
                basic.TryGetValue("BasicString", out value);
                def.BasicString = value == null ? "" : value.ToString();
                basic.TryGetValue("SearchText", out value);
                def.SearchText = value == null ? "0" : value.ToString();
                basic.TryGetValue("SearchNames", out value);
                def.SearchNames = value == null ? "0" : value.ToString();
                basic.TryGetValue("SearchFields", out value);
                def.SearchFields = value == null ? "0" : value.ToString();
                basic.TryGetValue("SearchAnnotations", out value);
                def.SearchAnnotations = value == null ? "0" : value.ToString();
                basic.TryGetValue("SearchCustom", out value); 
                def.CustomItems = value == null ? "" : value.ToString();
            }

            object o;
            deserializedlist.TryGetValue("Attribute", out o);
            // A missing or null Attribute entry gives an empty array, so Attributes is not left
            // null on this path.
            if (o == null)
            {
                List<WAMSearchAttribute> t = new List<WAMSearchAttribute>();
                def.Attributes = t.ToArray();
            }
            else
            {
                // Attribute must be a JSON array of objects, and each object must carry an ID key.
                // Its other keys describe the attribute.
                object[] objarray = deserializedlist["Attribute"] as object[];
                List<WAMSearchAttribute> attrlist = new List<WAMSearchAttribute>();
                for (int i = 0; i < objarray.Length; i++)
                {
                    Dictionary<string, object> attribute_info = objarray[i] as Dictionary<string, object>;
                    string ID = attribute_info["ID"].ToString();
                    WAMSearchAttribute atr = new WAMSearchAttribute();
                    atr.ID = ID;
                    List<WAMSearchAttributeProp> attr_props = new List<WAMSearchAttributeProp>();
                    // Every key except ID becomes a name/value property, in the order the
                    // dictionary enumerates them, and null values become "". For example,
                    // {"ID":"5","Value":"abc","Op":null} gives ID "5" with properties Value=abc
                    // and Op="".
                    foreach (KeyValuePair<string, object> kvp in attribute_info)
                    {
                        WAMSearchAttributeProp prop = new WAMSearchAttributeProp();
                        if (kvp.Key == "ID")
                            continue;
                        else{
                            prop.Name = kvp.Key;
                            prop.Value = kvp.Value != null ? kvp.Value.ToString() :  "";
                            attr_props.Add(prop);
                        }
                    }
                    atr.Definition = attr_props.ToArray();
                    attrlist.Add(atr);
                }
                def.Attributes = attrlist.ToArray();
            }
            search.def = def;
            return search;
        }
    }
}
