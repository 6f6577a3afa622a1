using System.Collections.Generic;
namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// Essentially a process summary adjusted for the user's role. Used for end-user query
    /// of template processes.
    /// </summary>
    public class UserProcessBasic
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool CanAuthor { get; set; }
        /// <summary>
        /// Set of the task ids this user may review.
        /// </summary>
        public ISet<string> CanReviewTaskIds { get; set; }
        public bool IsOwner { get; set; }

        public override string ToString()
        {
            return Id;
        }
    }
}
