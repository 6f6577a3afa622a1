/*
 * Request types for looking up users. UserInfoRequest wraps a UserPropertiesRequest with cache,
 * queue, principal and site keys, and validates only that inner request. UserPropertiesRequest
 * selects users by one key field (mail, objectId or userPrincipalName), whose stored names come
 * from AppSettings, and its Validate normalizes both field and value. UserManagers adds manager
 * and direct-report lists to a user id.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities
{
    public class UserInfoRequest : IValidatable
    {
        public UserPropertiesRequest UserPropertiesRequest { get; set; }
        public ushort GroupLimit { get; set; }

        /// <summary>
        /// This is used to link caches to redis query or pull from redis if they exists already
        /// </summary>
        public string CacheKey { get; set; }

        /// <summary>
        /// This is used to link caches to redis query or pull from redis if they exists already, 
        /// to identify the ones processed in the queue
        /// </summary>
        public string InterchangeQueryKey { get;set;}

        /// <summary>
        /// This is used to store user principal without changing the user properties request
        /// </summary>
        public string UserPrincipalName { get; set; }

        /// <summary>
        /// This is used to identify the right persona template for the current initialized sites
        /// </summary>
        public string SiteUrl { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();

            // The cache, queue, principal-name and site values are not checked here.
            vr.CheckValid(prefix + "UserPropertiesRequest", UserPropertiesRequest);

            return vr;
        }

        /// <summary>
        /// Delegates to the nested request, which gives "field: value".
        /// </summary>
        public override string ToString()
        {
            return UserPropertiesRequest.ToString();
        }
    }

    public class UserManagers : UserId, IValidatable
    {
        [JsonConstructor]
        public UserManagers() : base() {}

        public UserManagers(UserId user) : base(user) {}

        public List<UserBase> DirectReports { get; set; }

        public List<UserBase> Managers { get; set; }

        /// <summary>
        /// Hides the base Validate instead of overriding it. Calls through a UserManagers variable,
        /// or through IValidatable, which the class implements again, reach this method; a call
        /// typed as UserId reaches the base one. After validation both lists are non-null.
        /// </summary>
        public new ValidationResponse Validate(string prefix)
        {
            var valResponse = base.Validate(prefix);

            DirectReports ??= new List<UserBase>(0);
            Managers ??= new List<UserBase>(0);

            return valResponse;
        }
    }

    public class UserPropertiesRequest : IValidatable
    {
        public string WhereField { get; set; }

        public string WhereValue { get; set; }

        public List<string> SelectFields { get; set; }

        [JsonConstructor]
        public UserPropertiesRequest()
        {
            
        }

        public UserPropertiesRequest(string userObjectId, string userPrincipalName)
        {
            // Picks the objectId key field when userObjectId is non-empty, and the
            // userPrincipalName field otherwise. WhereValue comes from Validator.Nvl over the same
            // pair.
            PeopleDataKeyFields peopleDataKeyFields = AppSettings.GetPeopleDataKeyFields();
            WhereField = !Validator.IsNullOrEmpty(userObjectId) ? peopleDataKeyFields.ObjectId : peopleDataKeyFields.UserPrincipalName;
            WhereValue = Validator.Nvl(userObjectId, userPrincipalName);
        }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse valResponse = new ValidationResponse();
            PeopleDataKeyFields peopleDataKeyFields = AppSettings.GetPeopleDataKeyFields();

            // Matches the field case-insensitively and rewrites it to the configured spelling, so
            // "OBJECTID" becomes the configured objectId name. An unknown field is a UserError and
            // stays as given.
            if(valResponse.CheckRequired(prefix + "WhereField", WhereField))
            {
                if(WhereField.Equals(peopleDataKeyFields.ObjectId, StringComparison.OrdinalIgnoreCase))
                {
                    WhereField = peopleDataKeyFields.ObjectId;
                }
                else if(WhereField.Equals(peopleDataKeyFields.UserPrincipalName, StringComparison.OrdinalIgnoreCase))
                {
                    WhereField = peopleDataKeyFields.UserPrincipalName;
                }
                else if(WhereField.Equals(peopleDataKeyFields.Mail, StringComparison.OrdinalIgnoreCase))
                {
                    WhereField = peopleDataKeyFields.Mail;
                }
                else
                {
                    valResponse.AddMessage(new ValidationResponse.ValidationMessage("WhereField", WhereField + " is not a valid field; must be mail, objectId or userPrincipalName"), ValidationStatus.UserError);
                }
            }

            valResponse.CheckRequired(prefix + "WhereValue", WhereValue!);

            // This exact comparison relies on the normalization above. Principal-name and mail
            // values are lowercased; objectId values keep their case.
            if(WhereField == peopleDataKeyFields.UserPrincipalName || WhereField == peopleDataKeyFields.Mail)
            {
                WhereValue = WhereValue == null ? WhereValue : WhereValue.ToLower();
            }

            // A null select list becomes empty, so callers can enumerate it after validation.
            SelectFields ??= new List<string>();

            return valResponse;
        }

        public override string ToString()
        {
            return WhereField + ": " + WhereValue;
        }
    }
}
