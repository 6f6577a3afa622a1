/*
 * Maps SharePoint group names to collections of AD group key/value pairs, backed by a private
 * dictionary that callers reach through the indexer, Add, Remove, Contains and enumeration. Add,
 * Remove and Contains first reject blank group names through Validator.AssertIsFalse with a
 * bad-request code. Keys use the dictionary's default case-sensitive string comparison.
 */
using Zenlatro.Common.Entities.Rest;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class SpGroupAdGroupMapping : IEnumerable<KeyValuePair<string, AdGroupIdNameCollection>>
    {
        /// <summary>
        /// Created in the constructor and never replaced.
        /// </summary>
        private Dictionary<string, AdGroupIdNameCollection> _mapping;

        // Indexer to access SPGroupName ADGroup Id/Name mapping using SharePoint group name as a key.
        public AdGroupIdNameCollection this[string key]
        {
            get
            {
                // A missing name throws KeyNotFoundException with the group name instead of
                // returning null.
                if (_mapping.TryGetValue(key, out AdGroupIdNameCollection value))
                    return value;

                throw new KeyNotFoundException($"SharePoint group '{key}' not found in the mapping.");
            }
            // Adds or replaces without the blank-name check that Add performs.
            set => _mapping[key] = value;
        }

        public SpGroupAdGroupMapping()
        {
            _mapping = new Dictionary<string, AdGroupIdNameCollection>();
        }

        public IEnumerator<KeyValuePair<string, AdGroupIdNameCollection>> GetEnumerator()
        {
            return _mapping.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(string groupName, AdGroupIdNameCollection adGroupIdName)
        {
            Validator.AssertIsFalse(string.IsNullOrWhiteSpace(groupName), "groupName", "Group name cannot be null or whitespace.", ApiException.CODE_BAD_REQUEST);

            // Dictionary.Add throws if the name is already mapped; use the indexer to replace.
            _mapping.Add(groupName, adGroupIdName);
        }

        public void Remove(string groupName)
        {
            Validator.AssertIsFalse(string.IsNullOrWhiteSpace(groupName), "groupName", "Group name cannot be null or whitespace.", ApiException.CODE_BAD_REQUEST);

            // Removing a name that is not mapped does nothing.
            _mapping.Remove(groupName);
        }

        public bool Contains(string groupName)
        {
            Validator.AssertIsFalse(string.IsNullOrWhiteSpace(groupName), "groupName", "Group name cannot be null or whitespace.", ApiException.CODE_BAD_REQUEST);

            return _mapping.ContainsKey(groupName);
        }

        /// <summary>
        /// Returns a new list of the keys each time, so changing it does not affect the mapping.
        /// </summary>
        public List<string> SpGroups => new List<string>(_mapping.Keys);
    }

    /// <summary>
    /// List of string key/value pairs, marked serializable.
    /// </summary>
    [Serializable]
    public class AdGroupIdNameCollection : List<KeyValuePair<string, string>>
    {
            
    }
}
