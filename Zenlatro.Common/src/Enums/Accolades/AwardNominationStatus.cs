/*
 * Nomination states spaced by five, with Submitted at zero and Draft at 15.
 */
namespace Zenlatro.Common.Enums.Accolades
{
    public enum AwardNominationStatus
    {
        Submitted = 0,
        Approved = 5,
        Rejected = 10,
        Draft = 15,
    }
}
