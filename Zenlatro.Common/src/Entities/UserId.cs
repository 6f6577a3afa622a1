using System;
using System.Security.AccessControl;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Representation of a SharePoint User (aka: UserId)
    /// </summary>
    public class UserId : IdName
    {
        // Needed for deserialize...
        [JsonConstructor]
        public UserId() { }

        /// <summary>
        /// Principal names are kept in lower case for case-insensitive matching.
        /// </summary>
        public UserId(String id, String name, String userPrincipalName) : base(id, name)
        {
            UserPrincipalName = userPrincipalName?.ToLower();
        }

        /// <summary>
        /// Copies the principal name as is, without lowercasing.
        /// </summary>
        public UserId(UserId uId) : base(uId.Id, uId.Name)
        {
            UserPrincipalName = uId.UserPrincipalName;
        }


        public string UserPrincipalName { get; set; }

        [JsonIgnore]
        public string GivenName
        {
            get
            {
                if (Validator.IsNullOrEmpty(Name))
                    return "";

                // Supports "Last, First" names: "Doe, Jane" gives "Jane", and "Jane Doe" gives
                // "Jane".
                var parts = Name.Split(' ');
                return parts.Length > 1 && parts[0].EndsWith(",") ? parts[1] : parts[0];
            }
        }


        /// <summary>
        /// Validates the data usually before persisting.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public new ValidationResponse Validate(String prefix)
        {
            var response = base.Validate(prefix);
            // Re-lowercases in case the property was set directly.
            UserPrincipalName = UserPrincipalName?.ToLower();
            return response;
        }

        /// <summary>
        /// Equal by id: a set of users holds each user once and removes one by id, as the comment
        /// and notification services expect.
        /// </summary>
        public override bool Equals(object obj) => obj is UserId other && Id == other.Id;

        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
    }
}
