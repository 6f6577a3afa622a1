/*
 * Process kinds with explicit values 1 to 12; zero matches none of them.
 */
namespace Zenlatro.Common.Enums.TeamProcess
{
    public enum ProcessType
    {
        Poll = 1,
        Survey = 2,
        Form = 3,
        FormApproval = 4,
        ContentApproval = 5,
        Sequential = 6,
        Unordered = 7,
        Custom = 8,
        CorporateMessaging = 9,
        Wizard = 10,
        AwardsCampaign = 11,
        EmailNewsletter = 12
    }
}
