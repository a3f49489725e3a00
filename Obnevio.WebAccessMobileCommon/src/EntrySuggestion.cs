/*
 * Serializable record pairing an entry's full path with its id.
 */
using System;

namespace Obnevio.WebAccessMobileCommon
{
    [Serializable]
    public class EntrySuggestion
    {
        public string FullPath { get; set; }
        public int EntryId { get; set; }
    }
}
