/*
 * Holds an app manager URL and query key as data-contract members, both defaulting to empty
 * strings.
 */
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.PeopleSync
{
    public class ZenlatroUrl
    {
        [DataMember]
        public string AppManagerUrl { get; set; } = string.Empty;
        [DataMember]
        public string AppManagerQueryKey { get; set; } = string.Empty;
    }
}
