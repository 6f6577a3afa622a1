using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    /// <summary>
    /// Object to be used when query sharepoint groups or users
    /// </summary>
    public class UserOrGroupValidation : IValidatable
    {
        readonly UserOrGroupRequest _request;

        /// <summary>
        /// Construct validation object based on the incoming request object
        /// </summary>
        /// <param name="input"></param>
        public UserOrGroupValidation(UserOrGroupRequest input)
        {
            _request = input;
        }

        /// <summary>
        /// Validator
        /// </summary>
        /// <param name="prefix">Prefix added to each failure message field name to allow context aware validation exceptions</param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            // Ensure required fields are supplied
            if (!string.IsNullOrEmpty(_request.GroupFilter))
            {
                // Same rule as the item id: an empty GroupFilter is allowed, and a non-empty one
                // must be a positive int.
                if (int.TryParse(_request.GroupFilter, out var res))
                {
                    if (res <= 0)
                    {
                        return ValidationResponse.BadRequest(prefix + "GroupFilter", "GroupFilter should be positive integer");
                    }
                }
                else
                {
                    return ValidationResponse.BadRequest(prefix + "GroupFilter", "GroupFilter should be positive integer");
                }

            }
            // The mode is compared case-insensitively using the current culture, so "PEOPLEONLY"
            // passes. Null fails here, before the required check further down.
            if (!string.Equals(_request.UserSelectionMode, "peopleonly", System.StringComparison.CurrentCultureIgnoreCase) 
                        && !string.Equals(_request.UserSelectionMode, "peopleandgroups", System.StringComparison.CurrentCultureIgnoreCase))
            {
                return ValidationResponse.BadRequest(prefix + "UserSelectionMode", "UserSelectionMode should take values PeopleOnly or PeopleAndGroups");
            }
            // Paging values are one-based, so page 1 is the first page and zero is rejected.
            if (_request.PageSize <= 0)
            {
                return ValidationResponse.BadRequest(prefix + "PageSize", "PageSize should be positive integer");
            }
            if (_request.PageNumber <= 0)
            {
                return ValidationResponse.BadRequest(prefix + "PageNumber", "PageNumber should be positive integer");
            }

            // Checks above return on the first failure, while the required checks here add
            // failures together. UserSelectionMode has already failed by this point if it was
            // null.
            var valResponse = new ValidationResponse();
            valResponse.CheckRequired(prefix + "SearchTerm", _request.SearchTerm);
            valResponse.CheckRequired(prefix + "UserSelectionMode", _request.UserSelectionMode);

            return valResponse;
        }
    }
}
