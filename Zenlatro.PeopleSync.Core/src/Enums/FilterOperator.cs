/*
 * The comparison kinds a filter can use, fixed to integer values 0 to 6.
 */
namespace Zenlatro.PeopleSync.Core.Enums;

public enum FilterOperator
{
    Equals = 0,
    StartsWith = 1,
    EndsWith = 2,
    Contains = 3,
    JsonPath = 4,
    NotEquals = 5,
    IndexOf = 6
}
