/*
 * Kinds of app numbered from 1, so 0 matches neither.
 */
namespace Zenlatro.Portal.Common.Enums;

public enum AppType
{
    AppManager = 1,
    Headless = 2
}
