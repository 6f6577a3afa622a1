/*
 * Error body formats with fixed values, ending with Unknown at 4.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum ErrorFormat
{
    Json = 0,
    Xml = 1,
    Html = 2,
    Text = 3,
    Unknown = 4
}
