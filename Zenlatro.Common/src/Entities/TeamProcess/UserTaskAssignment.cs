/*
 * Pairs a process role with the user assigned to it. Validate is a lenient check of the role
 * alone, while AssertCompleted is a strict assertion once a user is assigned.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class UserTaskAssignment : IValidatable
    {
        public string RoleId { get; set; }
        public UserBase Assignee { get; set; }

        public UserTaskAssignment()
        {
        }

        public UserTaskAssignment(string roleId)
        {
            RoleId = roleId;
        }

        // Do not throw - props will be Required/Optional based on context
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequired(prefix + "RoleId", RoleId);
            return response;
        }

        /// <summary>
        /// Throws through Validator when the role id is empty or the assignee is null or fails its
        /// own validation.
        /// </summary>
        public void AssertCompleted()
        {
            Validator.AssertNotEmpty("RoleId", RoleId);
            Validator.AssertNotNullAndValid("Assignee", Assignee);
        }
    }
}
