/*
 * Data-contract shapes describing an item's permissions: whether they are unique, and which
 * principals hold them. A principal has an id, a name and a type. A SharePoint group principal
 * also lists members and role names. Constructors chain so the group type is always set through
 * the base class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities
{
    [DataContract]
    [Serializable]
    public class SpPermissions
    {
        [DataMember]
        public bool HasUniquePermissions { get; set; }

        /// <summary>
        /// Initialisers run only when a constructor runs; DataContractSerializer does not call
        /// constructors, so a missing list member deserialises as null.
        /// </summary>
        [DataMember]
        public List<SpPrincipal> Principals { get; set; } = new List<SpPrincipal>();
    }

    [DataContract]
    [Serializable]
    public class SpPrincipal
    {
        public SpPrincipal() { }

        public SpPrincipal(Enums.MappingPrincipalType Type) : this()
        {
            this.Type = Type;
        }

        /// <summary>
        /// Chains through the type-only constructor to the parameterless one.
        /// </summary>
        public SpPrincipal(string Id, string Name, Enums.MappingPrincipalType Type) : this(Type)
        {
            this.Id = Id;
            this.Name = Name;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public Enums.MappingPrincipalType Type { get; set; }
    }

    [DataContract]
    [Serializable]
    public class SpPrincipalGroup : SpPrincipal
    {
        [DataMember]
        public List<SpPrincipal> Members { get; set; } = new List<SpPrincipal>();

        [DataMember]
        public List<string> Roles { get; set; } = new List<string>();

        public SpPrincipalGroup() : base(Enums.MappingPrincipalType.SharePointGroup) { }

        public SpPrincipalGroup(string Id, string Name, List<string> Roles) : base(Id, Name, Enums.MappingPrincipalType.SharePointGroup)
        {
            // A null roles list becomes empty; Members always starts empty.
            this.Roles = Roles ?? new List<string>();
        }
    }
}
