using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Services.Authoring
{
    /// <summary>
    /// Object to be used when validating item permission requests
    /// </summary>   
    public class ItemPermissionsValidation : IValidatable
    {
        readonly string _itemId;
        readonly string _listName;

        /// <summary>
        /// Construct validation object based on the incoming list name and item id
        /// </summary>
        /// <param name="listName"></param>
        /// <param name="itemId"></param>
        public ItemPermissionsValidation(string listName, string itemId)
        {
            _listName = listName;
            _itemId = itemId;
        }

        /// <summary>
        /// Validator
        /// </summary>
        /// <param name="prefix">Prefix added to each failure message field name to allow context aware validation exceptions</param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix = "")
        {
            // Ensure required fields are supplied
            if (!string.IsNullOrEmpty(_itemId))
            {
                // An empty or null item id is accepted and skips this check; a non-empty id must
                // parse as an int greater than zero, so "0", "-3" and "abc" all fail.
                if (int.TryParse(_itemId, out var res))
                {
                    if (res <= 0)
                    {
                        return ValidationResponse.BadRequest(prefix + "ItemId", "ItemId should be positive integer");
                    }
                }
                else
                {
                    // Non-numeric text, and numbers that overflow int, get the same message as
                    // non-positive values.
                    return ValidationResponse.BadRequest(prefix + "ItemId", "ItemId should be positive integer");
                }
            }           

            // This check only runs once the item id has passed, because a bad id returns early
            // with just that one failure.
            var valResponse = new ValidationResponse();
            valResponse.CheckRequired(prefix + "ListName", _listName);

            return valResponse;
        }
    }
}
