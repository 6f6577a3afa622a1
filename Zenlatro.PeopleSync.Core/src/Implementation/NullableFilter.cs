/*
 * A pass-through ICustomFilter: the user and group filters both return the item unchanged.
 */
using Zenlatro.PeopleSync.Core.Interfaces;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    public class NullableFilter : ICustomFilter
    {
        public object UserFilter(object item)
        {
            return item;
        }
        public object GroupFilter(object item)
        {
            return item;

        }
    }
}
