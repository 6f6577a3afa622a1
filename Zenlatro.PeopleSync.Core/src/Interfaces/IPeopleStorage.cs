/*
 * Storage contract for upserting or merging people data, and for reading and saving a bookmark.
 */
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Core.Interfaces
{
    public interface IPeopleStorage
    {
        /// <summary>
        /// Items and both extensions are dynamic; the two extension arguments are optional and
        /// default to null.
        /// </summary>
        void InsertOrMerge(dynamic enumerableItems, dynamic tagExtensions = null, dynamic typeExtensions = null);

        void MergeData(Dictionary<string, object> mergeData);

        string GetBookmark(Dictionary<string, object> content);

        void SetBookmark(Dictionary<string, object> content);
    }
}
