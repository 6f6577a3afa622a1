/*
 * Splits raw command-line arguments into flag tokens lazily, as the returned sequence is
 * enumerated.
 */
using System.Collections.Specialized;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync
{
    abstract class ParseArgs
    {
        internal class FlagTokens
        {
            internal string[] Args;
            internal string Flag;
        }
        internal static IEnumerable<FlagTokens> GetTokens(string[] args)
        {
            var rest = new StringCollection();
            foreach (var p in args)
            {
                if (p.StartsWith("/"))
                {
                    var t = new FlagTokens { Flag = p };
                    // Only the first colon splits: "/tenant:a:b" gives Flag "/tenant" and Args
                    // ["a:b"], "/x:" gives one empty argument, and without a colon Args stays
                    // null.
                    var colonAt = p.IndexOf(':');
                    if (colonAt > 0)
                    {
                        t.Flag = p.Substring(0, colonAt);
                        t.Args = new[] { p.Substring(colonAt + 1, p.Length - (colonAt + 1)) };
                    }

                    yield return t;
                }
                else
                    rest.Add(p);
            }

            // Non-flag arguments come out last, in their original order, as one token whose Flag
            // is null.
            if (rest.Count > 0)
            {
                var t = new FlagTokens { Flag = null, Args = new string[rest.Count] };
                rest.CopyTo(t.Args, 0);
                yield return t;
            }
        }
    }
}
