/*
 * Moderation modes, with None at zero as the default.
 */
namespace Zenlatro.Common.Enums.Notifications
{
    public enum CommentModerationType
    {
        None,
        UserReported,
        PreApproval
    }
}
