/*
 * Report access levels, with None at zero as the default.
 */
namespace Zenlatro.Common.Enums.TeamProcess
{
    public enum ReportUsage
    {
        None,
        UserAccess,
        OwnerAccess
    }
}
