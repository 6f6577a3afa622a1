/*
 * Implements ICustomFilter as a pass-through: group and user items are returned unchanged, and the
 * logger passed in is never stored or used.
 */
using Zenlatro.Portal.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace Zenlatro.PeopleSync.AzureFunctions.Core.Implementation
{
    public class NullableFilter : ICustomFilter
    {
        public NullableFilter(ILogger log)
        {
        }

        public object GroupFilter(object item)
        {
            return item;
        }

        public object UserFilter(object item)
        {
            return item;
        }
    }
}
