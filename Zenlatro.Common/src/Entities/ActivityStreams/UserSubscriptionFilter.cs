/*
 * Decides which users a subscription reaches: members of listed Azure groups, holders of listed
 * portal personas, or everyone when neither list is set. The two setters store empty sets as null
 * and clear the other set, so at most one list is active. IsUserAuthorized applies whichever list
 * is set. Equals and GetHashCode compare filters by the Ids of the active list.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class UserSubscriptionFilter : IValidatable
    {
        private ISet<IdName> _groups;

        public ISet<IdName> Groups
        {
            get { return _groups; }
            set
            {
                // Assigning an empty or null set clears only Groups. Any Personas stay in place.
                if (Validator.IsNullOrEmpty(value))
                {
                    _groups = null;
                    return;
                }

                _groups = value;   // groups managed thru Azure
                // reset the other one
                _personas = null;
            }
        }

        private ISet<IdName> _personas;

        public ISet<IdName> Personas
        {
            get { return _personas; }
            set
            {
                // An empty or null set clears only Personas and leaves any Groups in place.
                if (Validator.IsNullOrEmpty(value))
                {
                    _personas = null;
                    return;
                }

                _personas = value;  // groups managed in portal
                // reset the other one
                _groups = null;
            }
        }

        public bool UsesPersonas
        {
            get { return !Validator.IsNullOrEmpty(Personas); }
        }

        public bool UsesGroups
        {
            get { return !Validator.IsNullOrEmpty(Groups); }
        }

        /// <summary>
        /// True when neither list holds any entries, which means the subscription is open to all
        /// users.
        /// </summary>
        public bool UsesEveryone
        {
            get { return !UsesPersonas && !UsesGroups; }
        }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            // UsesEveryone is true only when both lists are empty. As a result, this XOR is false
            // only when Groups and Personas are both non-empty.
            response.CheckIsTrue(UsesGroups ^ UsesPersonas ^ UsesEveryone, prefix, "don't provide both Personas and Azure groups");
            return response;
        }

        public bool IsUserAuthorized(Entities.User user)
        {
            // A null user is never authorized, even under an everyone filter.
            if (user == null)
                return false;

            if (UsesEveryone)
                return true;

            if (Personas != null)
            {
                // The collection is Lowercased, but personas are not we need to lowercase in order to match.
                if (Validator.IsNullOrEmpty(user.PersonaNames))
                    return false;

                // The persona's Name is lower-cased before the lookup. Group matching further down
                // compares Ids exactly as stored.
                foreach (IdName persona in Personas)
                    if (user.PersonaNames.Contains(persona.Name.ToLower()))
                        return true;

                return false;
            }

            if (Groups != null)
            {
                if (Validator.IsNullOrEmpty(user.GroupIds))
                    return false;

                foreach (IdName group in Groups)
                    if (user.GroupIds.Contains(group.Id))
                        return true;

                return false;
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            // Requires the exact same runtime type, so an instance of a subclass never equals a
            // base instance.
            if (obj == null || !this.GetType().Equals(obj.GetType()))
            {
                return false;
            }

            return this.Equals((UserSubscriptionFilter)obj);
        }

        /// <summary>
        /// Two filters with no lists are equal. A filter using groups never equals one using
        /// personas, because the other side's matching list is null. Otherwise the counts must
        /// match and then the hash sums must match.
        /// </summary>
        public bool Equals(UserSubscriptionFilter usf)
        {
            if (usf == null)
            {
                return false;
            }

            if (this.Groups == null)
            {
                if (this.Personas != null)
                {
                    if (usf.Personas == null || usf.Personas.Count != this.Personas.Count)
                    {
                        return false;
                    }

                    return usf.GetHashCode() == this.GetHashCode();
                }

                return usf.Groups == null && usf.Personas == null;
            }

            if (usf.Groups == null || usf.Groups.Count != this.Groups.Count)
            {
                return false;
            }

            return usf.GetHashCode() == this.GetHashCode();
        }

        public override int GetHashCode()
        {
            // The hash adds the hash of each member Id to a base of 13 + 3 for groups or 13 + 7
            // for personas. Since it is a sum, member order does not matter. For example, two
            // groups whose Ids hash to 5 and 9 give 30.
            int hash = 13;
            if (this.Groups != null)
            {
                hash += 3;
                foreach (var member in this.Groups)
                {
                    hash = hash + member.Id.GetHashCode();
                }
            }
            else if (this.Personas != null)
            {
                hash += 7;
                foreach (var member in this.Personas)
                {
                    hash = hash + member.Id.GetHashCode();
                }
            }

            return hash;
        }

    }
}
