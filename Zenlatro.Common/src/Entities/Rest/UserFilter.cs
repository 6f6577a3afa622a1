using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// Selects users: a filter type code ('E' everyone) and the query that lists them.
    /// </summary>
    public class UserFilter : IValidatable
    {
        public UserFilter() { }

        public UserFilter(UserFilter src)
        {
            FilterType = src.FilterType;
            UserSql = src.UserSql;
        }

        public char FilterType { get; set; }

        public string UserSql { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckIsTrue(FilterType != default(char), prefix + nameof(FilterType), "is required");
            return vr;
        }
    }
}
