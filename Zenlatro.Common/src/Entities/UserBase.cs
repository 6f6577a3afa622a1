/*
 * Adds contact and language details to the user identity, keeping EmailAddress lowercase and
 * falling back to the principal name when no address is given. The constructors and Validate apply
 * that rule, so an object built by the parameterless constructor only gets its address after
 * Validate runs.
 */
using System;
using System.Collections.Generic;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Represent a saved user.
    /// </summary>
    public class UserBase : UserId, IEmailAddress
    {
        // Needed for deserialize...
        [JsonConstructor]
        public UserBase() { }

        public UserBase(String id, String name, String userPrincipalName) : base(id, name, userPrincipalName)
        {
        }

        public UserBase(String id, String name, String userPrincipalName, String emailAddress, String mobilePhoneNumber) : base(id, name, userPrincipalName)
        {
            // The base constructor has already lowercased UserPrincipalName, so the fallback is
            // lowercase too.
            EmailAddress = Validator.Nvl(emailAddress, UserPrincipalName)?.ToLower();
            MobilePhoneNumber = mobilePhoneNumber;
        }

        public UserBase(UserId ui) : base(ui)
        {
        }

        public UserBase(UserBase ub) : base(ub.Id, ub.Name, ub.UserPrincipalName)
        {
            EmailAddress = ub.EmailAddress?.ToLower();
            MobilePhoneNumber = ub.MobilePhoneNumber;
            LanguageId = ub.LanguageId;
            // Extend is assigned by reference, so both objects share one dictionary.
            Extend = ub.Extend;
        }

        public string MobilePhoneNumber { get; set; }

        public string LanguageId { get; set; }

        public IDictionary<string, object> Extend { get; set; }
        public string EmailAddress { get; set; }

        #region Validation
        public new ValidationResponse Validate(String prefix)
        {
            ValidationResponse response = base.Validate(prefix);

            // Only a null address falls back; an empty string stays empty.
            EmailAddress = (EmailAddress ?? UserPrincipalName)?.ToLower(); 

            return response;
        }
        #endregion

        #region Utilities
        public int LanguageIdAsInt(int defaultLangId = Language.AmericanEnglishLCID)
        {
            try
            {
                // Empty gives defaultLangId and "1036" gives 1036, but unparsable text such as
                // "en" gives AmericanEnglishLCID even when another default was passed.
                return String.IsNullOrEmpty(LanguageId) ? defaultLangId : Int32.Parse(LanguageId);
            }
            catch (Exception) { return Language.AmericanEnglishLCID; }
        }
        #endregion
    }
}
