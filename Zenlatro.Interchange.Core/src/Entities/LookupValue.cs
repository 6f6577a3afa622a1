/*
 * Serializable shapes for lookup values. LookupValue maps integer ids to display strings in a
 * dictionary that its constructor creates empty. LookupValueField holds the same kind of data as
 * an array of LookupValuePair id-value pairs, and that array is null until set.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{
    //
    //  Entity
    //
    [System.Serializable]
    public class LookupValue
    {
        public LookupValue()
        {
            this.Values = new Dictionary<int, string>();
        }

        public Dictionary<int, string> Values { get; set; }
        public bool AllowMultipleValues { get; set; }
    }

    //
    //  Entity
    //
    [System.Serializable]
    public class LookupValueField
    {
        public bool AllowMultipleValues { get; set; }
        public LookupValuePair[] LookupValues { get; set; }
    }

    //
    //  Entity
    //
    [System.Serializable]
    public class LookupValuePair
    {
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
    }
}
