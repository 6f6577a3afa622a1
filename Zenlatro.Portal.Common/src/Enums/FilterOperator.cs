/*
 * Filter comparison kinds; Equal is another name for Equals, value 0.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum FilterOperator
{
    Equals = 0,
    StartsWith = 1,
    EndsWith = 2,
    Contains = 3,
    JsonPath = 4,
    NotEquals = 5,
    IndexOf = 6,

    Equal = Equals
}
