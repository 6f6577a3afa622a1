/*
 * Principal bit flags 1, 2, 4 and 8; All is 15, every bit combined.
 */
namespace Zenlatro.Common.Enums
{
    public enum MappingPrincipalType
    {
        None = 0,
        User = 1,
        DistributionList = 2,
        SecurityGroup = 4,
        SharePointGroup = 8,
        All = 15,
    }
}
