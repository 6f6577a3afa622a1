/*
 * Defines an asynchronous callback type that turns one object id into a string-to-string
 * dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.PeopleSync.Core
{
    public partial class SyncTask
    {
        public delegate Task<Dictionary<string, string>> ProcessTask(string objectId);
    }
}
