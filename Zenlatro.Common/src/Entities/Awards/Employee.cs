using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.Awards
{
    /// <summary>
    /// The employee an award or a campaign win goes to.
    /// </summary>
    public class Employee : IdName
    {
        public Employee() { }

        public Employee(string id, string name) : base(id, name) { }
    }
}
