/*
 * Names a group of users by a one-letter type code: persona (P), group (G), everyone (E), external
 * (X) or listed users (U). Validate fills in Everyone defaults or checks the type, Id and Name.
 * IsUserInSet decides membership per type. The user-type helpers read Id and Name as
 * comma-separated lists. Equality and hashing use Id and Type, never Name.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq; 

namespace Zenlatro.Common.Entities
{
    public class UserSet : IValidatable, IEquatable<UserSet>
    {
        public const string EveryoneId = "Everyone";
        public const string EveryoneName = "Everyone";

        public const string PersonaType = "P";
        public const string AadGroupType = "G";
        public const string EveryoneType = "E";
        public const string ExternalType = "X";
        public const string UserType = "U";

        /// <summary>
        /// A single static instance shared by all callers, built with the Everyone id, name and
        /// type.
        /// </summary>
        public static readonly UserSet EveryoneUserSet = new UserSet(EveryoneId, EveryoneName, EveryoneType);

        public UserSet()
        {

        }

        public UserSet( string id, string name, string type)
        {
            Id = id;
            Name = name;
            Type = type;
        }

        /// <summary>
        /// Copies the three fields; copy must not be null.
        /// </summary>
        public UserSet(UserSet copy)
        {
            Id = copy.Id;
            Name = copy.Name;
            Type = copy.Type;
        }

        public string Id { get; set; }

        public string Type { get; set; }

        public string Name { get; set; }

        public bool UsesGroup { get => AadGroupType == Type; }

        public bool UsesPersona { get => PersonaType == Type; }

        public bool UsesEveryone { get => EveryoneType == Type; }

        public bool UsesExternal { get => ExternalType == Type; }

        public bool UsesUser { get => UserType == Type; }

        /// <summary>
        /// Id and Type must both match, case-sensitively. Name plays no part, so two sets with the
        /// same Id and Type but different names are equal.
        /// </summary>
        public bool Equals(UserSet pa)
        {
            return pa != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(pa.Id, "y")) && Validator.Nvl(Type, "x").Equals(Validator.Nvl(pa.Type, "y"));
        }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse valResponse = new ValidationResponse();

            // Everyone sets get their default Id and Name filled in and need nothing more. Any
            // other type must be one of the four others and must carry both Id and Name. A missing
            // Type skips both branches.
            if (valResponse.CheckRequired(prefix + "Type", Type))
            {
                if (UsesEveryone)
                {
                    //for everyone, force default values
                    Id = Validator.Nvl(Id, EveryoneId);
                    Name = Validator.Nvl(Name, EveryoneName);
                }
                else
                {
                    valResponse.CheckIsTrue(UsesPersona || UsesGroup || UsesExternal || UsesUser, prefix + "Type", Type + " is not supported");
                    valResponse.CheckRequired(prefix + "Id", Id);
                    valResponse.CheckRequired(prefix + "Name", Name);
                }
            }

            return valResponse;
        }

        public ISet<UserId> GetUserTypeUsers()
        {
            ISet<UserId> userIds = new HashSet<UserId>();

            if (!UsesUser)
            {
                return userIds;
            }

            // Pairs ids with names by position, reusing the last name when names run out. Example:
            // Id "a,b,c" and Name "Ann,Bob" give (a, Ann), (b, Bob), (c, Bob). Parts are used
            // without trimming, and equal UserIds collapse in the set.
            string[] ids = Id.Split(',');
            string[] names = Name.Split(',');

            for(int i=0; i < ids.Length; i++)
            {
                string name = names[Math.Min(i, names.Length - 1)];
                userIds.Add(new UserId(ids[i], name, name));
            }

            return userIds;
        }

        public ISet<string> GetUserTypeUserIds()
        {
            // Uses the same comma split as above but keeps only the ids, with duplicates removed.
            // Other types give an empty set.
            return UsesUser ? new HashSet<string>(Id.Split(',')) : new HashSet<string>();
        }

        public bool IsUserInSet(User user)
        {
            if (user == null)
            {
                return false;
            }

            if(UsesEveryone)
            {
                return true;
            }

            // Persona membership compares the set's lowercased Name with user.PersonaNames, so
            // those names match only if stored in lower case. Group membership compares the exact
            // Id with user.GroupIds.
            if (UsesPersona)
            {
                if (Validator.IsNullOrEmpty(user.PersonaNames))
                {
                    return false;
                }

                return user.PersonaNames.Contains(this.Name.ToLower());
            }

            if (UsesGroup)
            {
                if (Validator.IsNullOrEmpty(user.GroupIds))
                {
                    return false;
                }

                return user.GroupIds.Contains(this.Id);
            }

            // Split pieces are not trimmed, so an Id of "a, b" matches "a" and " b" but not "b".
            if (UsesUser || UsesExternal)
            {
                // The raw Id is split on commas and the user's id must match one of the
                // individual ids.
                return Id.Split(',').Contains(user.Id);
            }

            return false;
        }

        public override string ToString()
        {
            return "User Set = " + this.Name;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is UserSet other)) 
            { 
                return false; 
            }

            return Equals(other);
        }

        public override int GetHashCode()
        {
            // Built only from Id and Type, with Type weighted by 3 so that swapped values usually
            // hash differently.
            return Validator.Nvl(Id, "x").GetHashCode() + (3 * Validator.Nvl(Type, "y").GetHashCode());
        }
    }
}
