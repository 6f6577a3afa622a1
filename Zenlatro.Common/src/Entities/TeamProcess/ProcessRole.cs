/*
 * Describes a role that tasks can be assigned to, with its authorized actor (a UserSet) and the
 * process types it serves. Validate upper-cases the Id, rejects the reserved creator Id, requires
 * an actor, and insists that the manager role uses Everyone. For external actors, authorization
 * compares a code with the actor's Id; for all others it goes to UserSet.IsUserInSet. Equality and
 * hashing depend only on Id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess;

public class ProcessRole : IValidatable
{
    public const string CreatorRoleId = "CREATOR";
    public const string ManagerRoleId = "MANAGER";
    public const string EmployeeRoleId = "EMPLOYEE";
    public const string HrRoleId = "HR";
    public const string ZenlatroRoleId = "ZENLATRO";
    /// <summary>
    /// Holds four Ids; CREATOR is not among them.
    /// </summary>
    public static readonly ISet<string> DefaultRoleIds = new HashSet<string>
    {
        EmployeeRoleId, ManagerRoleId, HrRoleId, ZenlatroRoleId
    };

    /// <summary>
    /// When serializing, do not serialize the usercount, this field is kind of deprecated right now (use AuthorizedActor)
    /// </summary>
    [JsonIgnore]
    public uint UserCount { get; set; } = 1;


    public ProcessRole() { }

    /// <summary>
    /// UserCount is not copied and stays at its default of 1; the actor and process type set are
    /// shared by reference with the source.
    /// </summary>
    public ProcessRole(ProcessRole prb)
    {
        Id = prb.Id;
        MultilingualName = prb.MultilingualName;
        AuthorizedActor = prb.AuthorizedActor;
        ForProcessTypes = prb.ForProcessTypes;
    }

    public string Id { get; set; }
    public TextTranslations? MultilingualName { get; set; }

    public UserSet? AuthorizedActor { get; set; }
    public ISet<ProcessType>? ForProcessTypes { get; set; }

    public ValidationResponse Validate(string prefix = "")
    {
        ValidationResponse vr = new ValidationResponse();

        // The Id is upper-cased only when it passes the word check, so "manager" becomes "MANAGER"
        // before the ordinal, case-sensitive reserved-Id comparisons below.
        if (vr.CheckIsWord(prefix + nameof(Id), Id)) Id = Id.ToUpper();
        vr.CheckIsFalse(CreatorRoleId.Equals(Id), CreatorRoleId, "is a reserved, virtual ROLE Id");
        if (vr.CheckRequiredAndValid(prefix + nameof(AuthorizedActor), AuthorizedActor))
        {
            vr.CheckIsTrue(!ManagerRoleId.Equals(Id) || AuthorizedActor!.UsesEveryone, ManagerRoleId, 
                "is a virtual role that will be replaced with instance creator's manager; leave as Everyone");
        }

        return vr;
    }

    /// <summary>
    /// A null or empty set means the role supports no process type.
    /// </summary>
    public bool SupportsProcessType(ProcessType pt) => ForProcessTypes != null && ForProcessTypes.Count > 0 && ForProcessTypes.Contains(pt);

    /// <summary>
    /// These factories differ only in the one-letter kind code they pass to UserSet.
    /// </summary>
    public static UserSet BuildPersonaAuthorization(string personaName) => new(personaName, personaName, "P");
    public static UserSet BuildAadGroupAuthorization(string id, string name) => new(id, name, "G");
    public static UserSet BuildUserAuthorization(string id, string emailAddress) => new(id, emailAddress, "U");
    public static UserSet BuildExternalAgentAuthorization(string authorizationCode, string name) => new(authorizationCode, name, "X");


    /// <summary>
    /// Can the user supplied user directly or indirectly is authorized to perform this process role
    /// </summary>
    public bool IsActorAuthorized(User user)
    {
        // For external roles, the user's Id is treated as the authorization code; for all others,
        // AuthorizedActor must be non-null, which Validate requires.
        if (UsesExternal()) return IsActorAuthorized(user.Id);
        return AuthorizedActor!.IsUserInSet(user);
    }

    /// <summary>
    /// Does this authorization code match the authorization code of this role (Uses External)
    /// </summary>
    public bool IsActorAuthorized(string authorizationCode)
    {
        if (string.IsNullOrWhiteSpace(authorizationCode)) return false;
        return UsesExternal() && authorizationCode.Equals(AuthorizedActor!.Id);
    }

    public bool UsesPersona() => AuthorizedActor != null && AuthorizedActor.UsesPersona;

    public bool UsesGroup() => AuthorizedActor != null && AuthorizedActor.UsesGroup;

    public bool UsesUser() => AuthorizedActor != null && AuthorizedActor.UsesUser;

    public bool UsesEveryone() => AuthorizedActor != null && AuthorizedActor.UsesEveryone;

    public bool UsesExternal() => AuthorizedActor != null && AuthorizedActor.UsesExternal;

    public UserBase? AsExternalUser()
    {
        if (!UsesExternal()) return null;
        // Builds the user from the actor's Id, the role Id and the actor's Name.
        return new UserBase(AuthorizedActor!.Id, Id, AuthorizedActor.Name);
    }

    public override bool Equals(object? obj)
    {
        if ((obj is ProcessRole) == false) return false;
        return Equals((ProcessRole)obj);
    }
    /// <summary>
    /// Equality depends only on Id; the two sides use different fallback strings, "x" and "y".
    /// </summary>
    public bool Equals(ProcessRole? pr) => pr != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(pr.Id, "y"));
    public override int GetHashCode() => Validator.Nvl(Id, "x").GetHashCode() + 4;
}
