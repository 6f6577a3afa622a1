using System;
using System.Collections.Generic;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// An id with its display name.
    /// </summary>
    [Serializable]
    public class IdName : IIdName, IValidatable, IComparer<IdName>
    {
        public IdName() { }

        public IdName(IIdName idName)
        {
            if (idName != null)
            {
                Id = idName.Id;
                Name = idName.Name;
            }
        }

        public IdName(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Orders by name, ignoring case; an instance serves as the comparer of a sort.
        /// </summary>
        public int Compare(IdName x, IdName y)
        {
            return StringComparer.OrdinalIgnoreCase.Compare(x?.Name, y?.Name);
        }

        public ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            // The id alone identifies it: the notification services validate with a recipient
            // of an id and no name.
            vr.CheckRequired(prefix + nameof(Id), Id);
            return vr;
        }

        public override string ToString() => Name ?? Id;
    }
}
