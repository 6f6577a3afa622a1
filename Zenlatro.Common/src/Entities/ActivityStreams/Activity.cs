/*
 * Holds an activity as an actor plus an object. The object carries fixed fields and a dictionary
 * of extension values, keyed by name without the common extension prefix. ActivityActor fills in
 * defaults during validation and defines equality by its text form, so two actors match when their
 * type and id agree, or their names when the id is empty.
 */
using Zenlatro.Common.Entities.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class Activity
    {
        public ActivityActor Actor { get; set; }

        public ActivityObject Object { get; set; }
    }

    public class ActivityObject
    {
        public const string NoLanguageIdValue = "0";

        public string Type { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string MediaType { get; set; }

        public string Content { get; set; }

        public DateTime? Updated { get; set; }

        public string Url { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        public bool AllDayEvent { get; set; }

        public string LanguageId { get; set; } = NoLanguageIdValue;

        public string Source { get; set; }

        public string ContentType { get; set; }

        public string ParentId { get; set; }

        public ISet<string> Tags { get; set; }

        public Dictionary<string, object> Extend { get; set; }

        /// <summary>
        /// Names are stored through NormalizeExtendName, so "Object.Extend.x" and "x" write the
        /// same entry. The dictionary is created on first use.
        /// </summary>
        public void SetExtendProperty(string name, object value) 
        {
            Validator.AssertNotNull(nameof(name), name);
            if (Extend == null)
                Extend = new Dictionary<string, object>();
            Extend[NormalizeExtendName(name)] = value; 
        }

        /// <summary>
        /// Returns defaultValue when no dictionary exists yet, when name is null, or when the
        /// normalized key is absent.
        /// </summary>
        public object GetExtendProperty(string name, object defaultValue = null)
        {
            var normName = NormalizeExtendName(name);
            return Extend != null && normName != null && Extend.ContainsKey(normName) ? Extend[normName] : defaultValue;
        }

        /// <summary>
        /// Removes the prefix only when it is present. A null name stays null, and other names pass
        /// through unchanged.
        /// </summary>
        public static string NormalizeExtendName(string name) => name?.StartsWith(ActivityType.ExtendPropNamePrefix) == true ?
            name.Substring(ActivityType.ExtendPropNamePrefix.Length) : name;
    }

    public class ActivityActor : Zenlatro.Common.Interfaces.Rest.IValidatable
    {
        public ActivityActor() { }

        /// <summary>
        /// A null copy yields an actor with all four fields null rather than an error.
        /// </summary>
        public ActivityActor(ActivityActor copy) 
        {
            Type = copy?.Type;
            Id = copy?.Id;
            Name = copy?.Name;
            EmailAddress = copy?.EmailAddress;
        }

        /// <summary>
        /// Unlike ValueOf, this takes Id and Name straight from the user, with no fallback between
        /// them.
        /// </summary>
        public ActivityActor(UserId user)
        {
            Type = TypeUser;
            Id = user.UserPrincipalName;
            Name = user.Name;
        }

        public string Type { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public string EmailAddress { get; set; }

        /// <summary>
        /// Validation changes the actor itself: an empty Id or Name becomes "Sender" and an empty
        /// Type becomes TypeSystem, so only the email check can add an error.
        /// </summary>
        public ValidationResponse Validate(string prefix)
        {
            var vr = new ValidationResponse();
            if (Id.IsNullOrEmpty(false))
                Id = "Sender";
            if (Name.IsNullOrEmpty(false))
                Name = "Sender";
            if (Type.IsNullOrEmpty(false))
                Type = TypeSystem;
            vr.CheckIsTrue(EmailAddress.IsValidEmailAddress(false), prefix + nameof(EmailAddress), "invalid email address");
            return vr;
        }

        /// <summary>
        /// Strips the leading "Type". For example, TypeSystem becomes "System".
        /// </summary>
        public static readonly string TypeSystem = nameof(TypeSystem).Substring(4);
        public static readonly string TypePerson = nameof(TypePerson).Substring(4);
        public static readonly string TypeUser = nameof(TypeUser).Substring(4);

        public static readonly ActivityActor Zenlatro = new ActivityActor { Type = TypeSystem, Name = nameof(Zenlatro) };
        public static readonly ActivityActor Anonymous = new ActivityActor { Type = TypePerson, Name = nameof(Anonymous) };

        /// <summary>
        /// Name falls back to the principal name, and Id falls back to the user's Id. A null user
        /// gives null.
        /// </summary>
        public static ActivityActor ValueOf(UserId user) => user == null ? null : new ActivityActor
        {
            Type = TypeUser,
            Name = user.Name ?? user.UserPrincipalName,
            Id = user.UserPrincipalName ?? user.Id,
        };

        /// <summary>
        /// Equals and GetHashCode both use this text, so actors compare by Type plus Id, or Name
        /// through Nvl, and EmailAddress is ignored.
        /// </summary>
        public override string ToString() => Type + ": " + Id.Nvl(Name);

        public override bool Equals(object obj) => obj is ActivityActor aa && Equals(aa);

        public bool Equals(ActivityActor aa) => aa != null && ToString().Equals(aa.ToString());

        public override int GetHashCode() => ToString().GetHashCode();
    }
}
