using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Describes an agent authorized to push notification to recipients on behalf of the Zenlatro platform,
    /// <para/> such as email notifications service.
    /// </summary>
    public class AuthorizedAgent : IValidatable
    {

        // JSON Serializable 
        #region Public properties
        public string Name { get; set; }
        /// <summary>
        /// Sole identity of the agent: Equals and GetHashCode use only this value.
        /// </summary>
        public string AuthorizationCode { get; set; }
        /// <summary>
        /// The list of notification types that the agent is permitted to send directly.
        /// </summary>
        public ISet<string> NotificationTypes { get; set; }
        #endregion

        #region Public Methods
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse rvr = new ValidationResponse();

            rvr.CheckRequired(prefix + nameof(Name), Name);
            rvr.CheckRequired(prefix + nameof(AuthorizationCode), AuthorizationCode);
            // Checks presence only; the set may hold any type strings.
            rvr.CheckRequired(prefix + nameof(NotificationTypes), NotificationTypes);

            return rvr;
        }

        /// <summary>
        /// Indicates if a given notification type is supported by this authority to be pushed.
        /// </summary>
        /// <param name="notificationType"></param>
        /// <returns></returns>
        public bool IsNotificationTypeSupported(string notificationType)
        {
            // Exact, case-sensitive match as the set's comparer defines; null type or null set
            // gives false.
            return notificationType != null && NotificationTypes != null && NotificationTypes.Contains(notificationType);
        }

        /// <summary>
        /// Returns <c>true</c> if both authorities have matching authorization code.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            if (!(obj is AuthorizedAgent)) return false;

            return Equals((AuthorizedAgent)obj);
        }

        /// <summary>
        /// Returns <c>true</c> if both authorities have matching authorization code.
        /// </summary>
        /// <param name="agent"></param>
        /// <returns></returns>
        public bool Equals(AuthorizedAgent agent)
        {
            return agent != null &&
                Validator.Nvl(AuthorizationCode, "x").Equals(Validator.Nvl(agent.AuthorizationCode, "y"));
        }

        /// <summary>
        /// Returns hash code of the authorization code.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Agents without a code all hash alike but are never equal.
            return Validator.Nvl(AuthorizationCode, "x").GetHashCode();
        }
        #endregion
    }
}
