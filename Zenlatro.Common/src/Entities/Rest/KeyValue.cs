/*
 * A string key/value pair whose identity is the key and whose ordering is the value. Equals and
 * GetHashCode look only at K, so a HashSet<KeyValue> keeps one entry per key, while Compare and
 * CompareTo order by V. The static Keys and Values helpers project sets or lists onto their keys
 * or values. They return an empty collection when the input is null or empty.
 */
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Rest
{
    public class KeyValue : IValidatable, IComparer<KeyValue>, IComparable<KeyValue>
    {
        public KeyValue()
        {

        }

        public KeyValue(KeyValue keyValue)
        {
            if (keyValue != null)
            {
                K = keyValue.K;
               V = keyValue.V;
            }
        }

        public KeyValue(string key, string value)
        {
            K = key;
            V = value;
        }

        public String K { get; set; }

        public String V { get; set; }

        public int CompareTo(KeyValue other)
        {
            return Compare(this, other);
        }

        public int Compare(KeyValue x, KeyValue y)
        {
            // A null item or null value sorts first. Two nulls compare as equal.
            if (x?.V == null) return y?.V == null ? 0 : -1;
            if (y?.V == null) return 1;
            // This uses string.CompareTo, which is culture-sensitive; for example, V "b" against V
            // "a" gives a positive result.
            return x.V.CompareTo(y.V);
        }

        public ValidationResponse Validate(string prefix)
        {
            ValidationResponse actionResponse = new ValidationResponse();

            // Only the key is required, and its label is prefix + "Key". The value may be null or
            // empty.
            actionResponse.CheckRequired(prefix + "Key", K);

            return actionResponse;
        }


        public static ISet<string> Keys(ISet<KeyValue> keyns)
        {
            ISet<string> keys = new HashSet<string>();
            if (!Validator.IsNullOrEmpty(keyns))
            {
                foreach (KeyValue keyn in keyns)
                {
                    keys.Add(keyn.K);
                }
            }
            return keys;
        }

        public static IList<string> Keys(IList<KeyValue> keyns)
        {
            IList<string> keys = new List<string>();
            if (!Validator.IsNullOrEmpty(keyns))
            {
                foreach (KeyValue keyn in keyns)
                {
                    keys.Add(keyn.K);
                }
            }
            return keys;
        }

        public static ISet<string> Values(ISet<KeyValue> keyns)
        {
            HashSet<string> values = new HashSet<string>();
            if (!Validator.IsNullOrEmpty(keyns))
            {
                foreach (KeyValue keyn in keyns)
                {
                    // A set collapses duplicate values, so pairs with distinct keys can yield
                    // fewer values. The list overload keeps every value in order, nulls included.
                    values.Add(keyn.V);
                }
            }
            return values;
        }

        public static IList<string> Values(IList<KeyValue> keyns)
        {
            List<string> values = new List<string>();
            if (!Validator.IsNullOrEmpty(keyns))
            {
                foreach (KeyValue keyn in keyns)
                {
                    values.Add(keyn.V);
                }
            }
            return values;
        }


        public override string ToString()
        {
            // Null parts render as empty text, for example ("a", null) gives "a: ".
            return K + ": " + V;
        }

        public override bool Equals(Object obj)
        {
            if ((obj == null) || !(obj is KeyValue)) return false;
            else return Equals((KeyValue)obj);
        }

        public bool Equals(KeyValue keyN)
        {
            // The comparison is ordinal and case-sensitive on K alone; V plays no part, so
            // ("a","1") equals ("a","2").
            return keyN != null && (Validator.Nvl(this.K, "x").Equals(Validator.Nvl(keyN.K, "y")));
        }

        public override int GetHashCode()
        {
            // The hash uses only K, matching Equals.
            return Validator.Nvl(K, "x").GetHashCode();
        }
    }
}
