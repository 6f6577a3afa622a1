/*
 * Exposes a settable string property dictionary and a method that returns one property's value by
 * name.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IPeopleDirectoryQueryable
    {
        Dictionary<string, string> Properties { get; set; }
        string GetValueForProperty(string propertyName);
    }
}
